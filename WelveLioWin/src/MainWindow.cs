/*
 * Hosts every page in one window, laid out as a grid with a tab bar row, a body row and a sheet
 * layer that spans both rows for settings and update overlays. Model, update and contract-signing
 * events are queued onto the UI dispatcher, and each leads to Refresh. Refresh takes one-shot jump
 * and contract requests, rebuilds the tabs, picks the body page by tab and phase, adds or removes
 * the settings sheet, and starts the prompt loop when the model waits on an answer. The placing
 * and success pages are cached across refreshes and dropped on a theme or language reload. Every
 * dialog goes through AskAsync, which lets only one show at a time.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using WelveLio.Envelope;
using WelveLio.Pdf;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage.Pickers;

namespace WelveLio.Win;

/// <summary>
/// The one window. A bar of tabs (Sign, Verify, Contracts when the account has them, Settings)
/// over the page for the tab: on Sign, the page for <see cref="AppModel.Phase"/>. It follows
/// <see cref="AppModel.Changed"/> and puts the model's prompts (error, name taken, last PIN try,
/// PIN) up as dialogs, one at a time. Built in code like the pages it hosts.
/// </summary>
public sealed class MainWindow : Window
{
    /// <summary>
    /// The app-wide model; every page built here reads and writes this one instance.
    /// </summary>
    private readonly AppModel _model = App.Model;
    private readonly Grid _root = new();
    private readonly StackPanel _tabs = new() { Orientation = Orientation.Horizontal, Spacing = 4, Padding = new Thickness(16, 10, 16, 6) };
    private readonly Border _body = new();
    /// <summary>
    /// Spans both rows and is added after them, so whatever it holds draws over the tabs and the
    /// page.
    /// </summary>
    private readonly Grid _sheet = new();
    /// <summary>
    /// Any value other than "verify" or "contracts" falls through to the sign page in Refresh.
    /// </summary>
    private string _tab = "sign";
    /// <summary>
    /// Kept between refreshes while the phase is Placing; disposed when the phase moves on or the
    /// copy reloads.
    /// </summary>
    private PlacePage? _place;
    private SuccessPage? _success;
    /// <summary>
    /// Non-null exactly while the settings sheet is among _sheet's children; Refresh and
    /// ShowUpdateRelaunch keep the two in step.
    /// </summary>
    private UIElement? _settings;
    /// <summary>
    /// True while a PromptAsync loop runs, so the many Refresh calls start at most one loop.
    /// </summary>
    private bool _prompting;
    /// <summary>
    /// Count 1: AskAsync holds it for the whole life of a dialog.
    /// </summary>
    private readonly SemaphoreSlim _dialogs = new(1, 1);
    /// <summary>
    /// The contract on display; while set, the contracts page shows it in place of the lists.
    /// </summary>
    private EnvelopeStore.Opened? _contract;
    private string? _contractNote;
    private bool _contractBusy;

    public MainWindow()
    {
        Title = Brand.DisplayName;
        SystemBackdrop = new Microsoft.UI.Xaml.Media.MicaBackdrop();
        _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _root.RowDefinitions.Add(new RowDefinition());
        _root.Children.Add(_tabs);
        Grid.SetRow(_body, 1);
        _root.Children.Add(_body);
        Grid.SetRowSpan(_sheet, 2);
        _root.Children.Add(_sheet);
        Content = _root;
        // The model, the update check and a contract's signing all report from any thread.
        _model.Changed += () => DispatcherQueue.TryEnqueue(Refresh);
        AppUpdate.Current.Changed += () => DispatcherQueue.TryEnqueue(OfferUpdate);
        // A finished contract signing closes the open contract and leaves a note: the error when
        // there is one, otherwise the signed text.
        _model.EnvelopeSigned += (_, error) => DispatcherQueue.TryEnqueue(() =>
        {
            _contract = null;
            _contractNote = error ?? L10n.Get("contracts_signed");
            Refresh();
        });
        // This ends in ReloadCopy and so Refresh, which builds the first page.
        ApplyPreferredTheme();
    }

    /// <summary>What the store shots capture: the whole window content.</summary>
    public FrameworkElement CaptureRoot => _root;

    /// <summary>A window that fits the monitor it opens on: at most 1180 x 820, at most nine
    /// tenths of the work area, centred.</summary>
    public void FitWindowToWorkArea()
    {
        // The monitor the window is on, or the primary one when none matches.
        var area = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Primary).WorkArea;
        // Integer maths: on a 1920 x 1040 work area this gives 1180 x 820 at offset (370, 110); on
        // 1280 x 720 it gives 1152 x 648, nine tenths of each side.
        var width = Math.Min(1180, area.Width * 9 / 10);
        var height = Math.Min(820, area.Height * 9 / 10);
        AppWindow.MoveAndResize(new Windows.Graphics.RectInt32(
            area.X + (area.Width - width) / 2, area.Y + (area.Height - height) / 2, width, height));
    }

    public void SizeForStoreShot(int width, int height) => AppWindow.Resize(new Windows.Graphics.SizeInt32(width, height));

    /// <summary>The appearance setting ("light", "dark", else the theme Windows gave the app at
    /// launch) on the whole window, Brandkit kept in step, and everything repainted in it.</summary>
    public void ApplyPreferredTheme()
    {
        // Any value other than "dark" or "light" follows Application.RequestedTheme.
        var dark = _model.Settings.Appearance switch
        {
            "dark" => true,
            "light" => false,
            _ => Application.Current.RequestedTheme == ApplicationTheme.Dark,
        };
        var theme = dark ? ElementTheme.Dark : ElementTheme.Light;
        // Set on the root so every element below inherits the theme.
        _root.RequestedTheme = theme;
        // Brandkit is synced before any brush is fetched, so the window background and the rebuilt
        // pages take the new theme's colours.
        Brandkit.Sync(theme);
        _root.Background = Brandkit.Brush(Brandkit.Window);
        // Cached pages hold brushes and text from before, so they are dropped and rebuilt.
        ReloadCopy();
    }

    /// <summary>The appearance, the window size and the language may all have changed.</summary>
    public void ReloadChrome() => ApplyPreferredTheme();

    /// <summary>Every text again, in the current language (the pages keep their place).</summary>
    public void ReloadCopy()
    {
        // The place page is disposed before being let go; clearing _success makes SignView build a
        // new one on the next Refresh.
        _place?.Dispose();
        _place = null;
        _success = null;
        Refresh();
    }

    /// <summary>Switches to a tab: "sign", "verify" or "contracts".</summary>
    public void ShowNav(string tab)
    {
        _tab = tab;
        Refresh();
    }

    public void ShowSettingsShot() { _model.ShowSettings = true; Refresh(); }

    public void HideSettingsShot() { _model.ShowSettings = false; Refresh(); }

    /// <summary>The update is in place: count down, then quit so the update script can start the new build.</summary>
    public void ShowUpdateRelaunch()
    {
        // Clears every overlay, the update offer included; _settings and ShowSettings are reset
        // too, so Refresh does not try to remove or re-add the settings sheet over the countdown.
        _sheet.Children.Clear();
        _settings = null;
        _model.ShowSettings = false;
        _sheet.Children.Add(UpdateSheet.Relaunch(() => Application.Current.Exit()));
    }

    private void OfferUpdate()
    {
        // Short-circuits: ConsumePrompt is only called when a release is available, and the sheet
        // only shows when it returns true.
        if (AppUpdate.Current.Available is not { } release || !AppUpdate.Current.ConsumePrompt()) return;
        // Declared first so the close callback can refer to the sheet itself; by the time that
        // callback runs, offer holds the built sheet.
        UIElement? offer = null;
        offer = UpdateSheet.Build(release, () => _sheet.Children.Remove(offer), ShowUpdateRelaunch);
        _sheet.Children.Add(offer);
    }

    /// <summary>A PDF that already carries signatures was opened: verify it, or sign it again.</summary>
    public async Task AskVerifyOrSignAsync(string path)
    {
        // Primary verifies and Secondary opens the file for signing; Close, or a dialog that
        // failed to show, does nothing.
        var answer = await AskAsync(L10n.Get("ask_signed_title"), L10n.Format("ask_signed_body", Path.GetFileName(path)),
            L10n.Get("tab_verify"), L10n.Get("action_sign"), L10n.Get("action_cancel"));
        if (answer == ContentDialogResult.Primary) _model.ShowVerify(path);
        else if (answer == ContentDialogResult.Secondary) _model.Open(path);
    }

    /// <summary>The first launch says where the app lives now; once.</summary>
    public async Task ShowWelcomeIfNeededAsync()
    {
        if (_model.Settings.WelcomeShown) return;
        // Marked shown before the dialog, so a dialog that fails to show still counts and is not
        // tried again.
        _model.Settings.WelcomeShown = true;
        await AskAsync(L10n.Get("welcome_title"), L10n.Get("welcome_body"), null, null, L10n.Get("action_done"));
    }

    public async Task PickToSignAsync()
    {
        // The tab switches before the picker opens, and stays switched when the picker is
        // cancelled.
        ShowNav("sign");
        var files = await PickAsync(many: true);
        if (files.Count > 0) _model.OpenMany(files);
    }

    public async Task PickToVerifyAsync()
    {
        ShowNav("verify");
        // Only the first picked file is verified.
        var files = await PickAsync(many: false);
        if (files.Count > 0) _model.ShowVerify(files[0]);
    }

    private async Task<IReadOnlyList<string>> PickAsync(bool many)
    {
        var picker = new FileOpenPicker();
        // A picker in a desktop WinUI app needs the window handle before it can show.
        WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(this));
        picker.FileTypeFilter.Add(".pdf");
        // A cancelled multi-pick gives null, mapped to an empty list; a cancelled single pick
        // gives an empty list too.
        if (many) return (await picker.PickMultipleFilesAsync())?.Select(f => f.Path).ToList() ?? [];
        return await picker.PickSingleFileAsync() is { } file ? [file.Path] : [];
    }

    // ---- the page ------------------------------------------------------------------

    private void Refresh()
    {
        // A jump from elsewhere (a verify hand-over, a contract link) is taken once.
        if (_model.JumpTo is { } jump)
        {
            _model.JumpTo = null;
            // The settings sheet is closed so the tab jumped to is not hidden beneath it.
            _model.ShowSettings = false;
            _tab = jump;
            if (jump == "contracts") _ = _model.RefreshContractsAsync();
        }
        // A contract link waits in the model until contracts are available and the vault is
        // unlocked; a later Refresh picks it up.
        if (_model.OpenContract is { } link && _model.ContractsAvailable && _model.Vault.IsUnlocked)
        {
            _model.OpenContract = null;
            // A link with a fragment supplies a key derived from it; without one, OpenAsync gets
            // null.
            _ = OpenContractAsync(link.Id, link.Fragment is { } fragment ? EnvelopeCrypto.KeyFromFragment(fragment) : null);
        }
        // Leaving the Placing phase frees the cached place page, so returning to it builds a new
        // one.
        if (_model.Phase != AppPhase.Placing) { _place?.Dispose(); _place = null; }
        Tabs();
        var page = _tab switch
        {
            "verify" => VerifyView(),
            "contracts" => ContractsView(),
            _ => SignView(),
        };
        // The cached place and success pages come back as the same instance and stay put; every
        // other view is a new element and replaces the old one.
        if (!ReferenceEquals(_body.Child, page)) _body.Child = page;

        // Adds or removes the settings sheet to match ShowSettings, keeping _settings in step with
        // _sheet.
        if (_model.ShowSettings && _settings is null)
        {
            _settings = SettingsSheet.Build(_model, () => { _model.ShowSettings = false; Refresh(); });
            _sheet.Children.Add(_settings);
        }
        else if (!_model.ShowSettings && _settings is not null)
        {
            _sheet.Children.Remove(_settings);
            _settings = null;
        }
        // Started without awaiting; if a loop is already running, the call returns at once and
        // that loop sees the new prompt.
        if (_model.ErrorMessage is not null || _model.CollisionName is not null || _model.ShowLastTry || _model.ShowPin)
            _ = PromptAsync();
    }

    private void Tabs()
    {
        // Rebuilt on every Refresh, so the highlight and the presence of the Contracts tab follow
        // the current state.
        _tabs.Children.Clear();
        _tabs.Children.Add(Tab(Glyphs.Sign, L10n.Get("tab_sign"), _tab == "sign", () => ShowNav("sign")));
        // Clearing the verify state first makes the tab open on its drop zone rather than the last
        // result.
        _tabs.Children.Add(Tab(Glyphs.Verify, L10n.Get("tab_verify"), _tab == "verify", () => { _model.ClearVerify(); ShowNav("verify"); }));
        if (_model.ContractsAvailable)
            _tabs.Children.Add(Tab(Glyphs.Contract, L10n.Get("tab_contracts"), _tab == "contracts", () => { ShowNav("contracts"); _ = _model.RefreshContractsAsync(); }));
        // Never shown as selected, since it opens the settings sheet instead of a page.
        _tabs.Children.Add(Tab(Glyphs.Settings, L10n.Get("tab_settings"), false, ShowSettingsShot));
    }

    private static Button Tab(string glyph, string label, bool selected, Action open)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        row.Children.Add(Glyphs.Icon(glyph, 14, Brandkit.Brush(selected ? Brandkit.Accent : Brandkit.Ink)));
        row.Children.Add(new TextBlock { Text = label, FontWeight = selected ? FontWeights.SemiBold : FontWeights.Normal, Foreground = Brandkit.Brush(Brandkit.Ink) });
        // Created with empty text, then its content is replaced by the icon-and-label row.
        var button = Fields.Button("");
        button.Content = row;
        if (selected) button.Background = Brandkit.Brush(Brandkit.AccentWash);
        button.Click += (_, _) => open();
        return button;
    }

    private UIElement SignView()
    {
        switch (_model.Phase)
        {
            case AppPhase.Placing:
                // Built lazily on the first Placing refresh and reused after that.
                _place ??= new PlacePage(_model);
                return _place.Root;
            case AppPhase.Signed:
                // A page built for another file, theme or language is built again.
                if (_success?.Key != SuccessPage.KeyFor(_model)) _success = new SuccessPage(_model);
                return _success.Root;
            case AppPhase.Batch:
                return BatchView();
            default:
                var stack = Column();
                stack.Children.Add(Fields.PageHeading(L10n.Get("tab_sign"), L10n.Get("home_tagline")));
                stack.Children.Add(Fields.Note(_model.Tokens.Selected?.CommonName ?? L10n.Get("token_insert")));
                // While a signing runs, a ring stands in for the drop zone, so no new files can be
                // dropped.
                if (_model.IsSigning) stack.Children.Add(new ProgressRing { IsActive = true, Width = 32, Height = 32 });
                else stack.Children.Add(DropZone(L10n.Get("drop_title"),
                    L10n.Get(!_model.Settings.VisibleSignature || _model.Style == SignStyle.Auto ? "drop_auto" : "drop_place"),
                    _model.OpenMany, () => _ = PickToSignAsync()));
                return Scroll(stack);
        }
    }

    private UIElement BatchView()
    {
        var stack = Column();
        // Once finished, the subtitle shows how many of the items were signed, such as 3 of 5.
        stack.Children.Add(Fields.PageHeading(L10n.Format("batch_title", _model.BatchItems.Count),
            _model.BatchFinished ? L10n.Format("batch_done", _model.BatchSignedCount, _model.BatchItems.Count) : L10n.Get("batch_subtitle")));
        if (_model.BatchStopReason is { } stop)
            stack.Children.Add(new TextBlock { Text = stop, TextWrapping = TextWrapping.Wrap, Foreground = Brandkit.Brush(Brandkit.DangerInk), Margin = new Thickness(0, 0, 0, 10) });
        foreach (var item in _model.BatchItems)
        {
            var row = new Grid { ColumnSpacing = 12, Padding = new Thickness(0, 6, 0, 6) };
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var name = new StackPanel();
            name.Children.Add(new TextBlock { Text = Path.GetFileName(item.Origin), TextTrimming = TextTrimming.CharacterEllipsis });
            if (item.Error is { } error) name.Children.Add(new TextBlock { Text = error, FontSize = 12, TextWrapping = TextWrapping.Wrap, Foreground = Brandkit.Brush(Brandkit.DangerInk) });
            row.Children.Add(name);
            // The label key comes from the state's name in lower case: BatchState.Skipped gives
            // batch_state_skipped.
            var state = new TextBlock { Text = L10n.Get("batch_state_" + item.State.ToString().ToLowerInvariant()), Opacity = 0.7 };
            if (item.State == BatchState.Signed) state.Foreground = Brandkit.Brush(Brandkit.Success);
            Grid.SetColumn(state, 1);
            row.Children.Add(state);
            stack.Children.Add(row);
        }
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Margin = new Thickness(0, 14, 0, 0) };
        // Sign is offered only before the run starts; Reveal only after it ends with at least one
        // file signed.
        if (!_model.BatchRunning && !_model.BatchFinished)
            actions.Children.Add(Action(Fields.Primary(L10n.Get("batch_sign")), _model.RequestBatchSign));
        if (_model.BatchFinished && _model.BatchSignedCount > 0)
            actions.Children.Add(Action(Fields.Button(L10n.Get("action_reveal")), _model.RevealBatch));
        // While running there is a ring and no way out; otherwise a single button, Cancel before
        // the run and Done after, both closing the batch.
        if (_model.BatchRunning) actions.Children.Add(new ProgressRing { IsActive = true, Width = 28, Height = 28 });
        else actions.Children.Add(Action(Fields.Button(L10n.Get(_model.BatchFinished ? "action_done" : "action_cancel")), _model.CloseBatch));
        stack.Children.Add(actions);
        return Scroll(stack);
    }

    private UIElement VerifyView()
    {
        var stack = Column();
        // With no file chosen, the page is the drop zone; DropZone only calls back with at least
        // one file, so files[0] exists.
        if (_model.VerifyPath is not { } path)
        {
            stack.Children.Add(Fields.PageHeading(L10n.Get("verify_title"), L10n.Get("verify_body")));
            stack.Children.Add(DropZone(L10n.Get("verify_drop"), L10n.Get("verify_drop_hint"),
                files => _model.CheckPdf(files[0]), () => _ = PickToVerifyAsync()));
            return Scroll(stack);
        }
        var results = _model.VerifyResults;
        // A verify error takes the headline; with no error and no signatures it reads verify_none;
        // otherwise the verdict over all signatures picks the headline.
        var verdict = _model.VerifyError ?? (results.Count == 0 ? L10n.Get("verify_none")
            : L10n.Get(VerifyVerdicts.HeadlineKey(VerifyVerdicts.Of(results))));
        stack.Children.Add(Fields.PageHeading(Path.GetFileName(path), verdict));
        foreach (var signature in results)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, Margin = new Thickness(0, 6, 0, 6) };
            row.Children.Add(Glyphs.SignedMark(signature.IsTrustworthy, 26));
            var text = new StackPanel { Spacing = 2 };
            text.Children.Add(new TextBlock { Text = signature.SignerName, FontWeight = FontWeights.SemiBold });
            // The timestamp time is preferred over the signer's claimed time when both exist.
            var when = signature.TimestampedAtLocal ?? signature.SignedAtLocal;
            // Only non-empty parts are joined; with no time and no issuer the line is empty and is
            // left out.
            var line = string.Join("  ·  ", new[] { when?.ToString("g", L10n.Culture), signature.Issuer }.Where(s => !string.IsNullOrEmpty(s)));
            if (line.Length > 0) text.Children.Add(new TextBlock { Text = line, FontSize = 12, Opacity = 0.7 });
            foreach (var problem in signature.Problems)
                text.Children.Add(new TextBlock { Text = problem, FontSize = 12, TextWrapping = TextWrapping.Wrap, Foreground = Brandkit.Brush(Brandkit.Warning) });
            row.Children.Add(text);
            stack.Children.Add(row);
        }
        stack.Children.Add(Action(Fields.Button(L10n.Get("verify_another")), () => { _model.ClearVerify(); _ = PickToVerifyAsync(); }));
        return Scroll(stack);
    }

    // ---- contracts -----------------------------------------------------------------

    private UIElement ContractsView()
    {
        var stack = Column();
        stack.Children.Add(Fields.PageHeading(L10n.Get("tab_contracts"), L10n.Get("contracts_subtitle")));
        // The note from the last open or sign attempt is shown even when the page is locked.
        if (_contractNote is { } note) stack.Children.Add(Fields.Note(note));
        if (!_model.ContractsAvailable || !_model.Vault.IsUnlocked)
        {
            stack.Children.Add(Fields.Note(L10n.Get(_model.ContractsAvailable ? "contracts_locked" : "contracts_signIn")));
            return Scroll(stack);
        }
        // The ring is shown alongside the content, not in place of it.
        if (_contractBusy || _model.ContractsLoading) stack.Children.Add(new ProgressRing { IsActive = true, Width = 28, Height = 28 });
        if (_contract is { } opened)
        {
            stack.Children.Add(new TextBlock { Text = opened.Metadata.Title, FontSize = 18, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
            if (opened.Metadata.Message.Length > 0) stack.Children.Add(Fields.Note(opened.Metadata.Message));
            foreach (var signer in opened.Detail.Signers)
                stack.Children.Add(new TextBlock { Text = $"{signer.Name}  ·  {L10n.Get("contracts_signer_" + signer.Status.ToString().ToLowerInvariant())}", Opacity = 0.8 });
            foreach (var (expected, found) in opened.Mismatches)
                stack.Children.Add(new TextBlock { Text = L10n.Format("contracts_mismatch", expected, found), TextWrapping = TextWrapping.Wrap, Foreground = Brandkit.Brush(Brandkit.Warning) });
            var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Margin = new Thickness(0, 14, 0, 0) };
            // Sign is offered only when this user is a signer still at Invited or Viewed; with no
            // Me entry there is no Sign button.
            if (opened.Detail.Me is { Status: SignerStatus.Invited or SignerStatus.Viewed })
                actions.Children.Add(Action(Fields.Primary(L10n.Get("action_sign")), () => _model.RequestEnvelopeSign(opened)));
            // Opens the contract's file with whatever app the shell associates with it.
            actions.Children.Add(Action(Fields.Button(L10n.Get("action_open")), () => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(opened.FilePath) { UseShellExecute = true })));
            actions.Children.Add(Action(Fields.Button(L10n.Get("action_done")), () => { _contract = null; Refresh(); }));
            stack.Children.Add(actions);
            return Scroll(stack);
        }
        if (_model.ContractsError is { } error) stack.Children.Add(new TextBlock { Text = error, TextWrapping = TextWrapping.Wrap, Foreground = Brandkit.Brush(Brandkit.DangerInk) });
        foreach (var (box, list) in _model.ContractLists)
        {
            stack.Children.Add(Fields.Caption(L10n.Get("contracts_" + box.ToString().ToLowerInvariant())));
            if (list.Count == 0) stack.Children.Add(Fields.Note(L10n.Get("contracts_empty")));
            foreach (var summary in list)
            {
                // The title falls back from the plain title, to the store's cached title, to the
                // bare id.
                var title = summary.TitlePlain ?? _model.Envelopes.Titles.GetValueOrDefault(summary.Id) ?? summary.Id;
                var row = Fields.Quiet($"{title}  ·  {L10n.Get("contracts_status_" + summary.Status.ToString().ToLowerInvariant())}");
                row.HorizontalContentAlignment = HorizontalAlignment.Left;
                row.Margin = new Thickness(0, 0, 0, 6);
                // Rows from the lists pass no key, unlike a link carrying a fragment.
                row.Click += (_, _) => _ = OpenContractAsync(summary.Id, null);
                stack.Children.Add(row);
            }
        }
        return Scroll(stack);
    }

    private async Task OpenContractAsync(string id, byte[]? linkKey)
    {
        // The first Refresh shows the contracts tab with the ring; the finally block clears the
        // ring and shows either the contract or the error note.
        _tab = "contracts";
        _contractBusy = true;
        _contractNote = null;
        Refresh();
        try { _contract = await _model.Envelopes.OpenAsync(id, linkKey); }
        catch (Exception e) { _contractNote = HumanError.Text(e); }
        finally { _contractBusy = false; Refresh(); }
    }

    // ---- the model's prompts -------------------------------------------------------

    /// <summary>Puts up whatever the model waits on, one dialog after another: an error, a name
    /// already taken, the last PIN try, then the PIN.</summary>
    private async Task PromptAsync()
    {
        // A second caller returns at once; the running loop re-checks the model after each dialog,
        // so prompts raised meanwhile are still handled.
        if (_prompting) return;
        _prompting = true;
        try
        {
            // Each pass handles the highest pending prompt in the order error, name taken, last
            // try, PIN, and the loop ends once none is left.
            while (true)
            {
                if (_model.ErrorMessage is { } error)
                {
                    // Cleared before the dialog so this loop does not show the same error twice.
                    _model.ErrorMessage = null;
                    await AskAsync(L10n.Get("error_title"), error, null, null, L10n.Get("action_done"));
                }
                else if (_model.CollisionName is { } name)
                {
                    var answer = await AskAsync(L10n.Get("save_conflict_title"), L10n.Format("save_conflict_message", name),
                        L10n.Get("save_conflict_keepBoth"), L10n.Get("save_conflict_replace"), L10n.Get("save_conflict_cancel"));
                    // Closing the dialog, or a dialog that failed to show, counts as cancel.
                    if (answer == ContentDialogResult.Primary) _model.KeepBoth();
                    else if (answer == ContentDialogResult.Secondary) _model.ReplaceExisting();
                    else _model.CancelCollision();
                }
                else if (_model.ShowLastTry)
                {
                    var answer = await AskAsync(L10n.Get("pin_lastTry_title"), L10n.Get("pin_lastTry_message"),
                        L10n.Get("pin_lastTry_confirm"), null, L10n.Get("action_cancel"));
                    if (answer == ContentDialogResult.Primary) await _model.ConfirmLastTryAsync();
                    else _model.CancelLastTry();
                }
                else if (_model.ShowPin) await AskPinAsync();
                else break;
            }
        }
        finally { _prompting = false; }
    }

    private async Task AskPinAsync()
    {
        var kind = _model.Tokens.Selected?.Kind;
        // The card kinds add "_card" to the text keys: for a CeiNfc token the title key is
        // pin_title_card.
        var card = kind is TokenKind.CeiContact or TokenKind.CeiNfc ? "_card" : "";
        var body = new StackPanel { Spacing = 12, Width = 380 };
        body.Children.Add(new TextBlock { Text = L10n.Get(kind == TokenKind.Mock ? "pin_subtitle_mock" : "pin_subtitle" + card), TextWrapping = TextWrapping.Wrap, Opacity = 0.75 });
        var pin = Fields.Secret(L10n.Get("pin_field" + card));
        body.Children.Add(pin);
        body.Children.Add(new TextBlock { Text = L10n.Get("pin_privacy" + card), FontSize = 12, TextWrapping = TextWrapping.Wrap, Opacity = 0.6 });
        if (await AskAsync(L10n.Get("pin_title" + card), body, L10n.Get("action_sign"), null, L10n.Get("action_cancel")) == ContentDialogResult.Primary)
        {
            // The PIN reaches the model only when Sign is pressed; any other outcome cancels.
            _model.Pin = pin.Password;
            await _model.ConfirmPinAsync();
        }
        else _model.CancelPin();
    }

    /// <summary>One dialog at a time over the window; a button left null is not shown.</summary>
    private async Task<ContentDialogResult> AskAsync(string title, object body, string? primary, string? secondary, string close)
    {
        // Waits until any dialog already up through here has closed.
        await _dialogs.WaitAsync();
        try
        {
            // At launch the window's content may not be loaded yet, and a dialog needs its XamlRoot.
            for (var i = 0; i < 40 && _root.XamlRoot is null; i++) await Task.Delay(50);
            var dialog = new ContentDialog
            {
                Title = title,
                Content = body is string text ? new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap } : body,
                PrimaryButtonText = primary ?? "",
                SecondaryButtonText = secondary ?? "",
                CloseButtonText = close,
                DefaultButton = primary is null ? ContentDialogButton.Close : ContentDialogButton.Primary,
                XamlRoot = _root.XamlRoot,
            };
            Fields.Theme(dialog);
            return await dialog.ShowAsync();
        }
        // Another page's dialog is open (only one may be): this one counts as closed.
        catch (Exception e) { SignLog.Line("[dialog] " + e.Message); return ContentDialogResult.None; }
        finally { _dialogs.Release(); }
    }

    // ---- pieces --------------------------------------------------------------------

    private static StackPanel Column() => new() { MaxWidth = 640, Padding = new Thickness(28, 24, 28, 28), HorizontalAlignment = HorizontalAlignment.Left };

    /// <summary>
    /// Each page scrolls vertically and shows the scroll bar only when the content overflows.
    /// </summary>
    private static ScrollViewer Scroll(UIElement content) => new() { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

    /// <summary>
    /// Wires the click and hands back the same button, so pages can add it in one expression.
    /// </summary>
    private static Button Action(Button button, Action act)
    {
        button.Click += (_, _) => act();
        return button;
    }

    /// <summary>A dashed-looking well that takes dropped files or, on a click, opens the picker.</summary>
    private static Border DropZone(string title, string hint, Action<List<string>> dropped, Action pick)
    {
        var text = new StackPanel { Spacing = 6, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(Glyphs.Well(Glyphs.Pdf, Brandkit.Crimson, 48));
        text.Children.Add(new TextBlock { Text = title, FontSize = 18, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center });
        text.Children.Add(new TextBlock { Text = hint, Opacity = 0.65, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center });
        var zone = new Border
        {
            Child = text,
            MinHeight = 240,
            Padding = new Thickness(24),
            CornerRadius = new CornerRadius(20),
            BorderThickness = new Thickness(1.5),
            BorderBrush = Brandkit.Brush(Brandkit.Hairline),
            Background = Brandkit.Brush(Brandkit.Paper),
            AllowDrop = true,
        };
        // Every drag is offered a copy; what it carries is only checked on drop.
        zone.DragOver += (_, e) => e.AcceptedOperation = DataPackageOperation.Copy;
        zone.Drop += async (_, e) =>
        {
            // Drops without storage items are ignored.
            if (!e.DataView.Contains(StandardDataFormats.StorageItems)) return;
            // Items whose path is null or empty are left out; an empty result calls nothing.
            var files = (await e.DataView.GetStorageItemsAsync()).Select(i => i.Path).Where(p => !string.IsNullOrEmpty(p)).ToList();
            if (files.Count > 0) dropped(files);
        };
        // A tap anywhere on the well opens the picker.
        zone.Tapped += (_, _) => pick();
        return zone;
    }
}
