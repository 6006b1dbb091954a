using System;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

namespace WelveLio.Win;

/// <summary>
/// The Account page — a slim port of the Mac settings card. Deliberately no team section and
/// no usage bars: this build is not connected to a workspace, so it only offers a sign-in that
/// makes the link between the two builds, plus the preferences sign-in unlocks and Delete
/// Account.
/// 
/// <para>
/// Swift rebuilds the whole page whenever the account changes (<c>settingsDidSet</c>); here the
/// page listens for <see cref="AccountSession.Changed"/>, repaints only when the stage itself
/// changes, and otherwise pushes the busy / error state onto the existing controls — so a
/// signed-in user's open dropdown is never yanked away by a background refresh.
/// </para>
/// </summary>
internal sealed class AccountPage : IDisposable
{
    private readonly AppModel _model;

    private readonly StackPanel _root = new() { Spacing = 16 };
    public UIElement Root => _root;

    private AccountSession.StageKind _stage;

    // Stable refs the live push updates without a repaint.
    private TextBox? _email, _code;
    private Button? _primary, _delete, _resend;
    private FrameworkElement? _busy;
    private TextBlock? _error;

    // The drafted inputs, kept across stage rebuilds so switching signed-in ⇄ out (or editing a
    // typo) does not discard what was typed — TextBox.Text dies with the TextBox. Device builds,
    // where sign-in cannot finish anyway, made this invisible; here it is used, so it is not.
    private string _emailText = "";
    private string _codeText = "";

    public AccountPage(AppModel model)
    {
        _model = model;
        // The email draft starts from the session's pending address, so a page built mid sign-in
        // already shows the address the code went to.
        _emailText = model.Account.PendingEmail ?? "";
        // Settle the boot-time race: a saved password typically lands a beat after construction
        // (the menu builds its account section at init too), and a page left on the signed-out
        // form would sit there lying until the user navigated.
        _stage = EffectiveStage();
        Paint();
        model.Account.Changed += OnChanged;
    }

    /// <summary>
    /// The page subscribes in its constructor, so it must be disposed. Otherwise the session keeps
    /// the page and its controls alive and keeps repainting them.
    /// </summary>
    public void Dispose() => _model.Account.Changed -= OnChanged;

    /// <summary>
    /// Being signed in outranks whatever stage the session reports, so a session that is signed in
    /// but still carries an older stage paints the signed-in page.
    /// </summary>
    private AccountSession.StageKind EffectiveStage() =>
        _model.Account.IsSignedIn ? AccountSession.StageKind.SignedIn : _model.Account.Stage;

    private void OnChanged()
    {
        // Changed may be raised off the UI thread, so all control access is marshalled through the
        // page's dispatcher. TryEnqueue's result is ignored, so a push is dropped if the queue is
        // gone.
        _root.DispatcherQueue.TryEnqueue(() =>
        {
            var stage = EffectiveStage();
            // Only a change of stage tears the controls down. Busy or error changes go through
            // SyncChrome, which keeps focus, open toggles and typed text in place.
            if (stage != _stage)
            {
                // Signed in / out / back to the code — a different sub-page, which a live push
                // into the existing controls cannot express. Rebuilding is rare.
                _stage = stage;
                Paint();
                return;
            }
            SyncChrome();
        });
    }

    // ---- paint -------------------------------------------------------------
    private void Paint()
    {
        // Every stable ref is cleared before the rebuild. This stops SyncChrome from writing into
        // controls from the previous stage, which would still exist but no longer be in the tree.
        // Only the painter for the new stage sets the refs it owns.
        _email = _code = null;
        _primary = _delete = _resend = null;
        _busy = null;
        _error = null;
        _root.Children.Clear();

        if (_stage == AccountSession.StageKind.AwaitingCode)
            PaintAwaitingCode();
        else if (_stage == AccountSession.StageKind.SignedIn && _model.Account.User is { } user)
            PaintSignedIn(user);
        else
            PaintSignedOut();
        // A fresh paint starts with busy hidden and error collapsed. This call applies the
        // session's current busy and error state straight away.
        SyncChrome();
    }

    private void PaintSignedOut()
    {
        _email = Fields.Text(L10n.Get("account_email"), "name@example.com", _emailText);
        // The text is copied out on every keystroke because the TextBox is thrown away on each
        // repaint, and the draft fields are what survive it.
        _email.TextChanged += (_, _) => _emailText = _email.Text ?? "";
        // Marking Enter handled stops it from also reaching the default button handling. The
        // returned task is discarded, and any failure surfaces through the session's ErrorMessage
        // rather than here.
        _email.KeyDown += (_, e) => { if (e.Key == Windows.System.VirtualKey.Enter) { e.Handled = true; _ = SendCode(); } };
        _primary = Fields.Primary(L10n.Get("account_sendCode"));
        _primary.Click += async (_, _) => await SendCode();

        var stack = new StackPanel { Spacing = 14 };
        stack.Children.Add(Lead("\uE77B", Brandkit.AccentFill, L10n.Get("settings_account_optional"), L10n.Get("account_footer_out")));
        stack.Children.Add(_email);
        stack.Children.Add(_primary);
        stack.Children.Add(BusyRow());
        stack.Children.Add(ErrorLine());
        // Offline notice: on a restart with no network, Mail / 1Password / connection show
        // signed-out — without saying why, a sore point after a plane trip.
        if (!string.IsNullOrEmpty(_model.Account.Notice))
            stack.Children.Add(new TextBlock
            {
                Text = _model.Account.Notice,
                Foreground = Brandkit.Brush(Brandkit.Success),
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap,
            });
        _root.Children.Add(Card(stack));
    }

    private void PaintAwaitingCode()
    {
        var pending = _model.Account.PendingEmail ?? _emailText;
        _code = Fields.Code(L10n.Get("account_code"));
        _code.Text = _codeText;
        _code.TextChanged += (_, _) => _codeText = _code.Text ?? "";
        _code.KeyDown += (_, e) => { if (e.Key == Windows.System.VirtualKey.Enter) { e.Handled = true; _ = Verify(); } };
        _primary = Fields.Primary(L10n.Get("account_verify"));
        _primary.Click += async (_, _) => await Verify();
        _resend = Fields.Link(L10n.Get("account_requestAgain"));
        _resend.Click += async (_, _) => await SendCode();
        var back = Fields.Link(L10n.Get("account_useAnother"));
        // The code draft is cleared before StartOver so that a later code stage does not prefill a
        // code meant for a different address. The email draft is kept so it can be corrected.
        back.Click += (_, _) => { _codeText = ""; _model.Account.StartOver(); };

        var stack = new StackPanel { Spacing = 14 };
        stack.Children.Add(Lead("\uE715", Brandkit.GoldInk, Format("account_codeSentTo", pending), L10n.Get("account_notice_codeSent")));
        stack.Children.Add(_code);
        stack.Children.Add(_primary);
        stack.Children.Add(BusyRow());
        stack.Children.Add(ErrorLine());
        stack.Children.Add(_resend);
        stack.Children.Add(back);
        _root.Children.Add(Card(stack));

        // Drop straight into the code field — the reason for the extra round trip is the field.
        _code.Loaded += (_, _) => _code.Focus(FocusState.Programmatic);
    }

    private void PaintSignedIn(AccountUser user)
    {
        var extras = new StackPanel { Spacing = 14 };
        // Hidden having left the vault on: it keeps working from the tray (Mac parity) and only
        // its window goes away — so the options that live behind the vault follow it out of sight.
        extras.Visibility = _model.Settings.VaultVisible ? Visibility.Visible : Visibility.Collapsed;
        extras.Children.Add(Hairline());
        extras.Children.Add(ToggleBlock(L10n.Get("settings_autoFile"), L10n.Get("settings_autoFile_hint"),
            _model.Settings.AutoFileSigned, on => _model.Settings.AutoFileSigned = on));
        extras.Children.Add(Hairline());
        extras.Children.Add(ToggleBlock(L10n.Get("account_stats"), L10n.Get("account_stats_hint"),
            _model.Settings.UsageStatsEnabled, on => _model.Settings.UsageStatsEnabled = on));

        // The only door back into the vault from the tray (a Mac parity door: macOS keeps the
        // storage toggle in its Account settings). Plain toggle, no access check — Mac re-shows
        // without one too: the local settings plane takes no password by design.
        var suppress = false;
        var vaultSwitch = new ToggleSwitch { Header = L10n.Get("account_storage"), IsOn = _model.Settings.VaultVisible, OnContent = "", OffContent = "" };
        // The switch is disabled for the whole handler, so a second flip cannot start another
        // enable while the approval await is still running. The finally re-enables it on every
        // path, including the early return after hiding.
        vaultSwitch.Toggled += async (_, _) =>
        {
            if (suppress) return; // the stale-mark reset below, not a choice
            vaultSwitch.IsEnabled = false;
            try
            {
                if (!vaultSwitch.IsOn)
                {
                    // Hiding is NOT disabling: Lock stops the adapter without touching the mark, so
                    // the tray daemon keeps filing automatically — and the next reveal re-arms.
                    _model.Vault.Lock();
                    _model.Settings.VaultVisible = false;
                    extras.Visibility = Visibility.Collapsed;
                    _model.Raise();
                    return;
                }
                // The visible flag and the extras are shown before the await, so the page reflects
                // the reveal while approval is pending. If approval is refused, the branch below
                // reverts all three.
                _model.Settings.VaultVisible = true;
                extras.Visibility = Visibility.Visible;
                _model.Raise();
                // Store-owner approval, then the fresh-use recovery guidance through the SHARED
                // VaultDialogs wiring (the Settings "Turn on again" carries the "Turned on again."
                // toast — never a guidance.Changed subscription: that event held a dying page).
                var phrase = await _model.Vault.EnableIfNeededAsync();
                if (phrase != null) await VaultDialogs.ShowRecoveryAsync(phrase);
                else if (!_model.Vault.IsEnabled && !string.IsNullOrEmpty(_model.Vault.Error))
                {
                    // Approval refused — back into the hidden presentation. The stale mark is
                    // cleared by EnableAsync, so the enabled-binding below never lies about a
                    // vault that is off; suppress keeps the refusal from re-entering the reveal
                    // branch.
                    suppress = true;
                    // Setting IsOn from code fires Toggled again. Because suppress is still true
                    // at that point, that nested call returns at once instead of locking the vault
                    // or reporting a user choice.
                    vaultSwitch.IsOn = false;
                    _model.Settings.VaultVisible = false;
                    extras.Visibility = Visibility.Collapsed;
                    _model.Raise();
                    suppress = false;
                }
            }
            finally { vaultSwitch.IsEnabled = true; }
        };
        var vaultBlock = new StackPanel { Spacing = 4 };
        vaultBlock.Children.Add(vaultSwitch);
        vaultBlock.Children.Add(new TextBlock { Text = L10n.Get("account_storage_hint"), Opacity = 0.62, FontSize = 12, TextWrapping = TextWrapping.Wrap });

        var inner = new StackPanel { Spacing = 14 };
        inner.Children.Add(vaultBlock);
        inner.Children.Add(extras);
        _primary = Fields.Danger(L10n.Get("account_signOut"));
        // These are enabled from Busy here as well as in SyncChrome, so they are correct even
        // before the final sync runs.
        _primary.IsEnabled = !_model.Account.Busy;
        _primary.Click += async (_, _) => await _model.Account.SignOutAsync();
        _delete = Fields.Danger(L10n.Get("account_delete"));
        _delete.IsEnabled = !_model.Account.Busy;
        _delete.Click += async (_, _) => await DeleteAccount();

        _root.Children.Add(Card(Profile(user)));
        _root.Children.Add(Card(inner));
        _root.Children.Add(new TextBlock { Text = L10n.Get("account_footer_in"), Opacity = 0.62, FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4, 0, 4, 0) });
        _root.Children.Add(ErrorLine());
        _root.Children.Add(_primary);
        _root.Children.Add(_delete);
    }

    // ---- live push (no repaint) ---------------------------------------------
    private void SyncChrome()
    {
        var busy = _model.Account.Busy;
        if (_email != null) _email.IsEnabled = !busy;
        if (_code != null) _code.IsEnabled = !busy;
        if (_primary != null) _primary.IsEnabled = !busy;
        if (_delete != null) _delete.IsEnabled = !busy;
        if (_resend != null) _resend.IsEnabled = !busy;
        if (_busy != null) _busy.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        if (_error != null)
        {
            _error.Text = _model.Account.ErrorMessage ?? "";
            _error.Visibility = string.IsNullOrEmpty(_error.Text) ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    private async Task SendCode()
    {
        // On the awaiting-code form there is no email box, so the pending address, or the last
        // draft, is used and trimmed. On the signed-out form the box text replaces it untrimmed.
        var address = (_model.Account.PendingEmail ?? _emailText).Trim();
        if (_email != null) address = _email.Text ?? ""; // raw, exactly as typed — Swift parity
        await _model.Account.RequestCodeAsync(address);
    }

    private async Task Verify() => await _model.Account.VerifyCodeAsync(_codeText);

    private async Task DeleteAccount()
    {
        // A stale error from an earlier action is cleared before the confirm dialog opens, so the
        // error line never sits behind the dialog.
        _model.Account.ErrorMessage = null;
        SyncChrome();
        if (!await ConfirmDeleteAsync()) return;
        // The deleted notice is shown only when DeleteAccountAsync reports success. A cancel or
        // failure leaves the page to the session's error state.
        if (await _model.DeleteAccountAsync()) await ShowDeletedAsync();
    }

    /// <summary>
    /// The primary button starts disabled and follows the checkbox both ways, so unticking locks it
    /// again. Close is the default, so pressing Enter cancels.
    /// </summary>
    private static async Task<bool> ConfirmDeleteAsync()
    {
        // Swift: the single dialog's OWN confirm button stays disabled until "I understand" is
        // ticked — one decision, one dialog, no second "are you sure".
        var ack = new CheckBox { Content = L10n.Get("account_delete_acknowledge") };
        var content = new StackPanel { Spacing = 14, Width = 420 };
        content.Children.Add(new TextBlock { Text = L10n.Get("account_delete_explain"), TextWrapping = TextWrapping.Wrap, Opacity = 0.75 });
        content.Children.Add(ack);
        var dialog = new ContentDialog
        {
            Title = L10n.Get("account_delete_confirmTitle"),
            Content = content,
            PrimaryButtonText = L10n.Get("account_delete"),
            CloseButtonText = L10n.Get("action_cancel"),
            IsPrimaryButtonEnabled = false,
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = (App.Window?.Content as FrameworkElement)?.XamlRoot,
        };
        Fields.Theme(dialog);
        ack.Checked += (_, _) => dialog.IsPrimaryButtonEnabled = true;
        ack.Unchecked += (_, _) => dialog.IsPrimaryButtonEnabled = false;
        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }

    private static async Task ShowDeletedAsync()
    {
        var dialog = new ContentDialog
        {
            Title = L10n.Get("account_deleted"),
            CloseButtonText = L10n.Get("action_done"),
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = (App.Window?.Content as FrameworkElement)?.XamlRoot,
        };
        Fields.Theme(dialog);
        await dialog.ShowAsync();
    }

    // ---- pieces ------------------------------------------------------------
    private UIElement BusyRow()
    {
        // The ring stays collapsed until SyncChrome sees Busy. Each call replaces _busy, so only
        // the last row built is driven.
        _busy = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            Child = new ProgressRing { Width = 24, Height = 24, IsActive = true },
            Visibility = Visibility.Collapsed,
        };
        return _busy;
    }

    private TextBlock ErrorLine()
    {
        // Only one error line is tracked at a time. The latest call owns _error.
        _error = new TextBlock
        {
            Foreground = Brandkit.Brush(Brandkit.Crimson),
            TextWrapping = TextWrapping.Wrap,
            FontSize = 13,
            Visibility = Visibility.Collapsed,
        };
        return _error;
    }

    private static UIElement Lead(string glyph, Windows.UI.Color tint, string title, string body)
    {
        var text = new StackPanel { Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock { Text = title, FontSize = 15, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        text.Children.Add(new TextBlock { Text = body, Opacity = 0.65, FontSize = 13, TextWrapping = TextWrapping.Wrap });
        var row = new Grid { ColumnSpacing = 12 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.Children.Add(Glyphs.Well(glyph, tint, 36));
        var border = new Border { Child = text };
        Grid.SetColumn(border, 1);
        row.Children.Add(border);
        return row;
    }

    private static UIElement Profile(AccountUser user)
    {
        var text = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock { Text = user.DisplayName, FontSize = 18, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        text.Children.Add(new TextBlock { Text = user.Email, FontSize = 13, Opacity = 0.62, TextWrapping = TextWrapping.Wrap });
        var badge = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(0, 6, 0, 0) };
        badge.Children.Add(Glyphs.Well("\uE73E", Brandkit.Success, 16));
        badge.Children.Add(new TextBlock { Text = L10n.Get("account_signedIn"), FontSize = 12, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, Foreground = Brandkit.Brush(Brandkit.Success), VerticalAlignment = VerticalAlignment.Center });
        text.Children.Add(badge);

        var row = new Grid { ColumnSpacing = 14 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.Children.Add(Avatar(user.DisplayName));
        var border = new Border { Child = text };
        Grid.SetColumn(border, 1);
        row.Children.Add(border);
        return row;
    }

    private static Border Avatar(string name) => new()
    {
        Width = 56, Height = 56, CornerRadius = new CornerRadius(28),
        Background = Brandkit.Brush(Brandkit.AccentFill), VerticalAlignment = VerticalAlignment.Top,
        Child = new TextBlock
        {
            Text = Initials(name), FontSize = 18, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Foreground = Brandkit.Brush(Microsoft.UI.Colors.White),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        },
    };

    /// <summary>
    /// Two or more words take the first letter of the first and last words, for example "Ada King
    /// Lovelace" gives "AL". A single word takes its first two characters, so "ada" gives "AD". One
    /// character is upper-cased, and an empty name gives "?".
    /// </summary>
    private static string Initials(string name)
    {
        var parts = name.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length >= 2) return $"{char.ToUpperInvariant(parts[0][0])}{char.ToUpperInvariant(parts[^1][0])}";
        name = parts.Length == 1 ? parts[0] : "";
        if (name.Length >= 2) return name[..2].ToUpperInvariant();
        return name.Length == 1 ? name.ToUpperInvariant() : "?";
    }

    /// <summary>
    /// This adapts a synchronous setter to the async overload, so both kinds share the
    /// disable-while-saving handling.
    /// </summary>
    private static UIElement ToggleBlock(string title, string hint, bool on, Action<bool> set) =>
        ToggleBlock(title, hint, on, value => { set(value); return Task.CompletedTask; });

    private static UIElement ToggleBlock(string title, string hint, bool on, Func<bool, Task> set)
    {
        var toggle = new ToggleSwitch { Header = title, IsOn = on, OnContent = "", OffContent = "" };
        toggle.Toggled += async (_, _) =>
        {
            // The toggle stays disabled until the setter finishes. The finally brings it back even
            // if the setter throws.
            toggle.IsEnabled = false;
            try { await set(toggle.IsOn); }
            finally { toggle.IsEnabled = true; }
        };
        var block = new StackPanel { Spacing = 4 };
        block.Children.Add(toggle);
        block.Children.Add(new TextBlock { Text = hint, Opacity = 0.62, FontSize = 12, TextWrapping = TextWrapping.Wrap });
        return block;
    }

    private static Border Hairline() => new() { Height = 1, Background = Brandkit.Brush(Brandkit.Hairline) };

    private static Border Card(UIElement child) => new()
    {
        Child = child,
        Padding = new Thickness(18),
        CornerRadius = new CornerRadius(16),
        Background = Brandkit.Brush(Brandkit.Paper),
        BorderBrush = Brandkit.Brush(Brandkit.Hairline),
        BorderThickness = new Thickness(1),
    };

    private static string Format(string key, params object[] args)
    {
        // xcstrings uses %@/%d positional placeholders; .NET uses numbered ones.
        var pattern = L10n.Get(key).Replace("%@", "{0}").Replace("%d", "{0}");
        // A malformed pattern or a missing argument shows the raw pattern instead of throwing
        // inside the paint.
        try { return string.Format(pattern, args); } catch { return pattern; }
    }
}
