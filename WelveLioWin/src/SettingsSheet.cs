/*
 * Builds the settings overlay as one set of closures over shared locals. Build creates a scrim and
 * a panel whose `page` grid holds one view at a time, and a string tag records which view is
 * showing. Index renders grouped navigation rows through Row and Group. Each row's action goes
 * through Push, OpenHistory, OpenAccount or OpenCardInfo, which set the tag and render through
 * Detail or FullDetail; both of those replace the grid's child through Swap. The disposable
 * account and history pages sit in locals and are released when another page opens or the sheet
 * closes. The static builders General, Signing, Certificates, Diagnostics and About each return a
 * new body that writes into model.Settings or calls the model's token, account and update services
 * as the user acts.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using WelveLio.Pdf;
using Windows.UI;

namespace WelveLio.Win;

/// <summary>
/// The settings sheet: a panel over a dimmed scrim whose grouped rows open
/// detail pages inside the panel's own page stack.
/// </summary>
internal static class SettingsSheet
{
    /// <summary>
    /// Returns a grid with the scrim under the panel. The caller's `close` runs only from Dismiss,
    /// after the listener is removed and the pages are disposed, so the caller only has to take the
    /// returned element away.
    /// </summary>
    public static UIElement Build(AppModel model, System.Action close)
    {
        // The page area has at most one child, which Swap replaces. Its DispatcherQueue is also
        // the queue that account changes are sent to.
        var page = new Grid();
        // The tag of the view on screen. Push, OpenHistory, OpenCardInfo, the index rows and the
        // back actions set it to "index", "account", "general", "signing", "certs", "diag",
        // "about", "history" or "card". AccountChanged and ApplyCopy read it to decide what to
        // rebuild.
        var current = "index";

        // Held here so Dismiss and the other pages can dispose them. Null means that page is not
        // open.
        AccountPage? account = null;
        HistoryPage? history = null;

        var title = new TextBlock
        {
            Text = L10n.Get("tab_settings"),
            FontSize = 16, FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = Brandkit.Brush(Brandkit.Ink),
        };
        // Its label is set again in ApplyCopy, because the header is built only once and is not
        // rebuilt on a language change.
        var done = Fields.TextAction(L10n.Get("action_done"));
        done.HorizontalAlignment = HorizontalAlignment.Right;
        // Dismiss is a local function declared below. C# lets a lambda refer to it before its
        // declaration, and the reference is resolved when the click happens.
        done.Click += (_, _) => Dismiss();

        // A tap outside the panel dismisses, like Done.
        var scrim = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(186, 14, 12, 11)),
        };
        // Marking the tap handled stops it from bubbling past the scrim to the elements that hold
        // the sheet.
        scrim.Tapped += (_, e) => { e.Handled = true; Dismiss(); };

        // Done and a tap outside the panel both detach the account listener
        // before the panel goes.
        void Dismiss()
        {
            // The model's event holds a delegate to this closure. If it were not removed, the
            // closed sheet's page and pages would stay reachable and keep getting rebuild
            // requests.
            model.Account.Changed -= AccountChanged;
            // Nulling each page after Dispose makes a second call, such as Done followed by a
            // scrim tap, do nothing to pages that are already disposed.
            account?.Dispose();
            account = null;
            history?.Dispose();
            history = null;
            close();
        }

        // Only the index shows account data, in the Account row's subtitle, so only the index is
        // rebuilt. Detail pages are left as they are.
        void AccountChanged()
        {
            // The account change may arrive off the UI thread; the page
            // rebuilds on the window's own loop.
            page.DispatcherQueue.TryEnqueue(
                () => { if (current == "index") Index(); });
        }

        // Both helpers do nothing when no page is held, so callers can use them without checking
        // first.
        void ReleaseAccount() { account?.Dispose(); account = null; }
        void ReleaseHistory() { history?.Dispose(); history = null; }

        // Branches on the tag. With "account" set, it shows a held or newly created AccountPage.
        // Its back action releases that page, sets "index" and calls OpenAccount again, which then
        // takes the other branch: it releases both pages and renders Index. So a tap on the
        // Account row sets the tag, then shows the page, and Back leads to release and then to the
        // index.
        void OpenAccount()
        {
            if (current == "account")
            {
                // A page that is still held is reused, not created again.
                if (account == null) account = new AccountPage(model);
                Detail(L10n.Get("account_title"), account.Root, () => { ReleaseAccount(); current = "index"; OpenAccount(); });
                return;
            }
            ReleaseAccount();
            ReleaseHistory();
            Index();
        }

        // The bar at its top edge: the page's title on the left, Done on the
        // right.
        var header = new Grid { Padding = new Thickness(20, 14, 12, 14) };
        // The star column gives the title all the width that Done's auto column leaves over, so
        // Done sits flush right.
        header.ColumnDefinitions.Add(new ColumnDefinition());
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.Children.Add(title);
        Grid.SetColumn(done, 1);
        header.Children.Add(done);
        var divider = new Border
        {
            Height = 1,
            Background = Brandkit.Brush(Brandkit.Hairline),
        };

        // The panel itself. A tap on it must not reach the scrim behind it,
        // which dismisses.
        var panel = new Border
        {
            MinWidth = 400, MaxWidth = 680,
            CornerRadius = new CornerRadius(18),
            Background = Brandkit.Brush(Brandkit.Paper),
            BorderBrush = Brandkit.Brush(Brandkit.Hairline),
            BorderThickness = new Thickness(1),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            Margin = new Thickness(16),
            Child = new Grid
            {
                RowDefinitions =
                {
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = new GridLength(1, GridUnitType.Star) },
                },
                Children = { header, divider, page },
            },
        };
        // Children of a Grid default to row 0, so the header needs no call. The divider and the
        // page area are moved to rows 1 and 2, and the page area takes all remaining height.
        Grid.SetRow(divider, 1);
        Grid.SetRow(page, 2);
        // Without this, a tap anywhere on the panel would bubble up to the scrim and close the
        // sheet.
        panel.Tapped += (_, e) => e.Handled = true;
        // Subscribed once per Build. The only removal is in Dismiss.
        model.Account.Changed += AccountChanged;

        // Given to General as its language callback. It applies the stored language to the whole
        // app, reloads the window's text, relabels Done, and then rebuilds the current view. On
        // "general" it pushes a new General page so the pickers and headings take the new
        // language; on any other tag it renders the index.
        void ApplyCopy()
        {
            App.ApplyLanguage(model.Settings.Language);
            App.Window?.ReloadCopy();
            done.Content = L10n.Get("action_done");
            if (current == "general")
                Push("general", L10n.Get("settings_general"),
                     General(model, ApplyCopy), null);
            else Index();
        }

        // Clearing first keeps the page area at exactly one view. An old view that is removed this
        // way gets Unloaded, which Certificates uses to unsubscribe.
        void Swap(UIElement view)
        {
            page.Children.Clear();
            page.Children.Add(view);
        }

        // Resets the header title and builds four groups from the model's current values. The
        // subtitles, such as the email, the sign style and the selected certificate, are read here
        // only, so they refresh when Index runs again.
        void Index()
        {
            title.Text = L10n.Get("tab_settings");
            var stack = new StackPanel { Spacing = 10, Padding = new Thickness(18) };
            // With no signed-in user, the subtitle falls back to a localized "optional" text.
            stack.Children.Add(Group(
                Row(L10n.Get("account_title"),
                    model.Account.User?.Email ?? L10n.Get("settings_account_optional"),
                    "\uE77B", Brandkit.AccentFill, () =>
                    {
                        // The tag must be set before OpenAccount, because OpenAccount shows the
                        // account page only when the tag is "account".
                        current = "account";
                        OpenAccount();
                    }),
                Row(L10n.Get("settings_general"), GeneralSubtitle(model),
                    "\uE793", Brandkit.AccentFillLift, () =>
                    {
                        // ApplyCopy is passed in so that a language change made on this page
                        // rebuilds it in the new language.
                        Push("general", L10n.Get("settings_general"),
                             General(model, ApplyCopy));
                    })));
            // Any style other than Place is shown as the automatic mode.
            stack.Children.Add(Group(
                Row(L10n.Get("settings_signature"),
                    model.Settings.DefaultStyle == SignStyle.Place
                        ? L10n.Get("mode_place_title") : L10n.Get("mode_auto_title"),
                    "\uE70F", Brandkit.Crimson, () =>
                    {
                        Push("signing", L10n.Get("settings_signature"),
                             Signing(model));
                    }),
                Row(L10n.Get("settings_certificates"),
                    model.Tokens.Selected?.CommonName ?? L10n.Get("settings_certificates_empty"),
                    "\uE8C7", Brandkit.GoldInk, () =>
                    {
                        // OpenCardInfo is passed down so the card row inside Certificates opens
                        // the reader page one level deeper.
                        Push("certs", L10n.Get("settings_certificates"),
                             Certificates(model, OpenCardInfo));
                    })));
            // History calls OpenHistory directly because its page is disposable and scrolls on its
            // own. Diagnostics uses the ordinary Push path.
            stack.Children.Add(Group(
                Row(L10n.Get("history_title"), null, "\uE8A5",
                    Brandkit.AccentFillLift, OpenHistory),
                Row(L10n.Get("diagnostics_title"), null, "\uE95E",
                    Brandkit.Warning, () =>
                    {
                        Push("diag", L10n.Get("diagnostics_title"),
                             Diagnostics(model));
                    })));
            stack.Children.Add(Group(
                Row(L10n.Get("settings_about"),
                    string.Format(L10n.Get("about_developed"), Brand.LegalEntity),
                    "\uE946", Color.FromArgb(255, 120, 120, 120), () =>
                    {
                        Push("about", L10n.Get("settings_about"),
                             About());
                    })));
            // The scroll bar appears only when the groups are taller than the panel.
            var scroll = new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            Swap(scroll);
        }

        // A detail page pushed from the index; its back button returns there.
        void Push(string tag, string heading, UIElement body, string? backLabel = null)
        {
            // A held history page is disposed before its view is replaced. The tag is set before
            // Detail renders, so AccountChanged and ApplyCopy already see the new page.
            ReleaseHistory();
            current = tag;
            // Every pushed page's Back returns straight to a freshly built index.
            Detail(heading, body, () =>
            {
                current = "index";
                Index();
            }, backLabel);
        }

        // Releases both disposable pages before creating a new HistoryPage, so at most one history
        // page exists. It is shown with FullDetail, not Detail, so the page's own scrolling fills
        // the panel, and Back disposes it again.
        void OpenHistory()
        {
            ReleaseAccount();
            ReleaseHistory();
            current = "history";
            history = new HistoryPage(model, true);
            FullDetail(L10n.Get("history_title"), history.Root, () =>
            {
                ReleaseHistory();
                current = "index";
                Index();
            });
        }

        // The card reader page, one level below Certificates.
        void OpenCardInfo()
        {
            // Back does not return to the index. It renders a new Certificates page through Push,
            // which sets the tag to "certs", and the back button is labelled with the Certificates
            // title.
            current = "card";
            Detail(L10n.Get("card_title"), CardInfoPage.Build(model), () =>
            {
                current = "certs";
                Push("certs", L10n.Get("settings_certificates"),
                     Certificates(model, OpenCardInfo), null);
            }, L10n.Get("settings_certificates"));
        }

        // A scrolling page with a back button above its body.
        void Detail(string heading, UIElement body, System.Action back, string? backLabel = null)
        {
            // The back button is labelled with the settings title unless the caller gives another
            // label. The button and the body scroll together inside one ScrollViewer.
            title.Text = heading;
            var stack = new StackPanel { Spacing = 8, Padding = new Thickness(18, 12, 18, 18) };
            var backButton = Fields.Back(backLabel ?? L10n.Get("tab_settings"));
            backButton.Click += (_, _) => back();
            stack.Children.Add(backButton);
            stack.Children.Add(body);
            var scroll = new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            Swap(scroll);
        }

        // A page that scrolls on its own: the body fills the rest of the
        // panel under the back button.
        void FullDetail(string heading, UIElement body, System.Action back)
        {
            // Row 0 holds the back button at its natural height. Row 1 takes the rest of the
            // panel, so the body's own scroller gets a fixed height to scroll within.
            title.Text = heading;
            var grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            var backButton = Fields.Back(L10n.Get("tab_settings"));
            backButton.Margin = new Thickness(18, 12, 18, 4);
            backButton.HorizontalAlignment = HorizontalAlignment.Left;
            backButton.Click += (_, _) => back();
            grid.Children.Add(backButton);
            if (body is FrameworkElement element)
            {
                // The body's margin is set to zero so it meets the panel edges under the button.
                // It is placed in the star row.
                element.Margin = new Thickness(0);
                Grid.SetRow(element, 1);
                grid.Children.Add(element);
            }
            Swap(grid);
        }

        // Renders the index before returning, so the sheet opens on it.
        Index();

        // Both children share the grid's single cell. The scrim comes first, so the panel is drawn
        // over it.
        return new Grid
        {
            Children =
            {
                scrim,
                panel,
            },
        };
    }

    // The line under "General" on its row.
    private static string GeneralSubtitle(AppModel model)
    {
        // Builds the General row's subtitle from two lookups. Appearance "dark" with Language ""
        // gives the localized "Dark" and "System" joined by a spaced middle dot. Any unrecognised
        // value shows as System.
        var appearance = model.Settings.Appearance switch
        {
            "light" => L10n.Get("settings_appearance_light"),
            "dark" => L10n.Get("settings_appearance_dark"),
            _ => L10n.Get("settings_appearance_system"),
        };
        var language = model.Settings.Language switch
        {
            "en" => "English",
            "ro" => "Română",
            _ => L10n.Get("settings_language_system"),
        };
        return $"{appearance}  ·  {language}";
    }

    // Appearance and Language: appearance applies at once, a language change
    // is handed to the caller.
    private static UIElement General(AppModel model, System.Action? languageChanged = null)
    {
        // Appearance applies at once through the window. A language change is passed to the
        // callback, and in Build that callback rebuilds this page.
        var panel = new StackPanel { Spacing = 14 };

        var appearance = Fields.Choice(L10n.Get("settings_appearance"));
        appearance.Items.Add(L10n.Get("settings_appearance_system"));
        appearance.Items.Add(L10n.Get("settings_appearance_light"));
        appearance.Items.Add(L10n.Get("settings_appearance_dark"));
        // Indexes match the order of the items above: 0 system, 1 light, 2 dark. An unknown stored
        // value selects System.
        appearance.SelectedIndex = model.Settings.Appearance switch
        {
            "light" => 1,
            "dark" => 2,
            _ => 0,
        };
        // The index is mapped back the same way. Any other index, including -1, stores "system".
        // The window's theme is updated right away, without waiting for a restart.
        appearance.SelectionChanged += (_, _) =>
        {
            model.Settings.Appearance = appearance.SelectedIndex switch
            {
                1 => "light",
                2 => "dark",
                _ => "system",
            };
            App.Window?.ApplyPreferredTheme();
        };
        panel.Children.Add(Card(appearance,
            new TextBlock
            {
                Text = L10n.Get("settings_appearance_hint"),
                Opacity = 0.65, FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
            }));

        var language = Fields.Choice(L10n.Get("settings_language"));
        language.Items.Add(L10n.Get("settings_language_system"));
        language.Items.Add("English");
        language.Items.Add("Română");
        // Index 1 is "en" and 2 is "ro". Anything else, including the empty code, selects the
        // System item.
        language.SelectedIndex = model.Settings.Language switch
        {
            "en" => 1,
            "ro" => 2,
            _ => 0,
        };
        language.SelectionChanged += (_, _) =>
        {
            // Index 0 stores the empty code, which follows the system language. If the code equals
            // the stored one, the method returns early, so picking the current entry does not
            // reload the app's text.
            var code = language.SelectedIndex switch { 1 => "en", 2 => "ro", _ => "" };
            if (code == model.Settings.Language) return;
            model.Settings.Language = code;
            // In Build, this runs ApplyCopy, which replaces this page and with it this picker.
            languageChanged?.Invoke();
        };
        panel.Children.Add(Card(language,
            new TextBlock
            {
                Text = L10n.Get("settings_language_hint"),
                Opacity = 0.65, FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
            }));

        return panel;
    }

    // The stamp theme first, then the default mode, reason, location and
    // suffix the app signs with.
    private static UIElement Signing(AppModel model)
    {
        // Every control writes to model.Settings as soon as it changes. There is no Save step.
        var panel = new StackPanel { Spacing = 14 };

        // The stamp theme gallery: one tile per theme, the chosen one marked.
        panel.Children.Add(new TextBlock
        {
            Text = L10n.Get("settings_theme"),
            FontSize = 15, FontWeight = FontWeights.SemiBold,
        });
        panel.Children.Add(new TextBlock
        {
            Text = L10n.Get("settings_theme_hint"),
            Opacity = 0.65, FontSize = 12, TextWrapping = TextWrapping.Wrap,
        });
        var gallery = new StackPanel { Spacing = 14 };

        // Clears and refills the gallery from StampThemes.All. A tile's pick stores the theme,
        // calls model.Raise(), and then calls this function again, so the ring and border move to
        // the new choice.
        void BuildStampGallery()
        {
            gallery.Children.Clear();
            foreach (var theme in StampThemes.All)
            {
                var captured = theme;
                // Each tile's chosen look comes from comparing it with the stored theme at rebuild
                // time.
                var chosen = model.Settings.Theme == captured;
                gallery.Children.Add(ThemeTile(model, captured, chosen, () =>
                {
                    model.Settings.Theme = captured;
                    model.Raise();
                    BuildStampGallery();
                }));
            }
        }
        BuildStampGallery();
        panel.Children.Add(gallery);

        // Index 0 is Place and index 1 is Auto. Any stored style other than Place selects Auto.
        var mode = Fields.Choice(L10n.Get("settings_defaultMode"));
        mode.ItemsSource = new[] { L10n.Get("mode_place_title"), L10n.Get("mode_auto_title") };
        mode.SelectedIndex = model.Settings.DefaultStyle == SignStyle.Place ? 0 : 1;
        mode.SelectionChanged += (_, _) =>
        {
            // The choice is stored as the default and also copied into model.Style.
            model.Settings.DefaultStyle = mode.SelectedIndex == 0 ? SignStyle.Place : SignStyle.Auto;
            model.Style = model.Settings.DefaultStyle;
        };

        // Item 0 is "none", and the presets follow it, each one index higher than its position in
        // ReasonPresets.
        var reason = Fields.Choice(L10n.Get("settings_reason"));
        reason.Items.Add(L10n.Get("settings_reason_none"));
        foreach (var r in SignSettings.ReasonPresets) reason.Items.Add(r);
        // A stored reason that is not a preset shows as "none". With presets [A, B], Reason "B"
        // selects index 1 + 1 = 2, while a custom text or "" selects 0.
        var presetSelected = ((IEnumerable<string>)SignSettings.ReasonPresets).Contains(model.Settings.Reason)
            ? model.Settings.Reason : "";
        reason.SelectedIndex = presetSelected.Length == 0
            ? 0 : System.Array.IndexOf(SignSettings.ReasonPresets, presetSelected) + 1;
        reason.SelectionChanged += (_, _) =>
        {
            // Index 0 or -1 stores the empty reason. Index n stores ReasonPresets[n - 1], so index
            // 2 gives B in the example above.
            model.Settings.Reason = reason.SelectedIndex <= 0
                ? "" : SignSettings.ReasonPresets[reason.SelectedIndex - 1];
        };

        var suffix = Fields.Text(L10n.Get("settings_suffix"), "_signed", model.Settings.Suffix);
        // A null Text is stored as the empty string, so Suffix is never null.
        suffix.TextChanged += (_, _) => model.Settings.Suffix = suffix.Text ?? "";

        var location = Fields.Text(L10n.Get("settings_location"),
            L10n.Get("settings_location_place"), model.Settings.Location);
        // A typed location is signed (Fixed); an emptied field signs none (NotSet).
        location.TextChanged += (_, _) => { model.Settings.Location = location.Text ?? ""; model.Settings.LocationMode = location.Text is { Length: > 0 } ? LocationMode.Fixed : LocationMode.NotSet; };

        // The controls go on the page in this order: mode, reason, location, suffix.
        panel.Children.Add(mode);
        panel.Children.Add(reason);
        panel.Children.Add(location);
        panel.Children.Add(suffix);
        return panel;
    }

    // One stamp theme as a tile: a selection ring, the theme's title and
    // subtitle, and a preview of the stamp. The whole tile is the choice.
    private static Border ThemeTile(AppModel model, StampTheme theme,
                                    bool chosen, System.Action pick)
    {
        // The chosen tile gets a filled ring with an accent stroke of 5. Any other tile gets a
        // thin hairline ring on paper.
        var ring = new Microsoft.UI.Xaml.Shapes.Ellipse
        {
            Width = 18, Height = 18,
            Stroke = Brandkit.Brush(chosen ? Brandkit.Accent : Brandkit.Hairline),
            StrokeThickness = chosen ? 5 : 1.5,
            Fill = Brandkit.Brush(chosen ? Brandkit.Accent : Brandkit.Paper),
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 2, 0, 0),
        };
        var copy = new StackPanel { Spacing = 2 };
        copy.Children.Add(new TextBlock
        {
            Text = L10n.Get(StampThemes.TitleKey(theme)),
            FontSize = 15, FontWeight = FontWeights.SemiBold,
            Foreground = Brandkit.Brush(Brandkit.Ink),
        });
        copy.Children.Add(new TextBlock
        {
            Text = L10n.Get(StampThemes.SubtitleKey(theme)),
            FontSize = 12, Opacity = 0.78, TextWrapping = TextWrapping.Wrap,
            Foreground = Brandkit.Brush(Brandkit.Ink),
        });

        var head = new Grid { ColumnSpacing = 10 };
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.ColumnDefinitions.Add(new ColumnDefinition());
        head.Children.Add(ring);
        Grid.SetColumn(copy, 1);
        head.Children.Add(copy);

        // The preview is built from the model's preview signer name and current metadata, so each
        // tile shows that theme applied to the user's own stamp content.
        var stamp = StampStage.Wrap(
            StampChip.Build(model.PreviewSignerName, model.Settings.Meta, theme, 108),
            theme, white: false);

        var content = new StackPanel { Spacing = 12 };
        content.Children.Add(head);
        content.Children.Add(stamp);

        var tile = new Border
        {
            Child = content,
            Padding = new Thickness(16),
            CornerRadius = new CornerRadius(18),
            BorderThickness = new Thickness(chosen ? 2 : 1),
            BorderBrush = Brandkit.Brush(chosen ? Brandkit.Accent : Brandkit.Hairline),
            Background = Brandkit.Brush(chosen ? Brandkit.AccentWash : Brandkit.Paper),
        };
        // The whole tile is the hit target, not only the ring. Marking the press handled keeps it
        // from reaching the elements behind, and `pick` rebuilds the gallery.
        tile.PointerPressed += (_, e) => { e.Handled = true; pick(); };
        // Screen readers get the title and subtitle as one name, because the tile itself is not a
        // labelled control.
        Microsoft.UI.Xaml.Automation.AutomationProperties
            .SetName(tile, L10n.Get(StampThemes.TitleKey(theme)) + ". "
                         + L10n.Get(StampThemes.SubtitleKey(theme)));
        return tile;
    }

    // A label on the left, its value on the right.
    private static Grid MetaLine(string label, string value)
    {
        // The label takes the star column. The value sits in the auto column at the right edge and
        // keeps its full width.
        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(new TextBlock { Text = label, Opacity = 0.65, FontSize = 12 });
        var v = new TextBlock { Text = value, FontSize = 12, FontWeight = FontWeights.SemiBold };
        Grid.SetColumn(v, 1);
        row.Children.Add(v);
        return row;
    }

    // A hairline card stacking its children.
    private static Border Card(params UIElement[] children)
    {
        // The children are stacked in the order they are given, 10 apart, inside one
        // hairline-bordered card.
        var stack = new StackPanel { Spacing = 10 };
        foreach (var child in children) stack.Children.Add(child);
        return new Border
        {
            Child = stack,
            Padding = new Thickness(16),
            CornerRadius = new CornerRadius(16),
            Background = Brandkit.Brush(Brandkit.Paper),
            BorderBrush = Brandkit.Brush(Brandkit.Hairline),
            BorderThickness = new Thickness(1),
        };
    }

    // The signing identities found on the token, a rescan, and the route to
    // the card reader page.
    private static UIElement Certificates(AppModel model, System.Action openCard)
    {
        // Refresh rebuilds the whole page from model.Tokens. It runs once here, again on every
        // token change sent through the dispatcher, and again after a rescan.
        var host = new StackPanel { Spacing = 14 };
        void Refresh()
        {
            host.Children.Clear();
            var tokenPanel = new StackPanel { Spacing = 8 };
            tokenPanel.Children.Add(new TextBlock
            {
                Text = L10n.Get("settings_token"),
                FontWeight = FontWeights.SemiBold,
            });
            // With no identities, a prompt to insert the token is shown, and the loop below adds
            // no rows.
            if (model.Tokens.Identities.Count == 0)
            {
                tokenPanel.Children.Add(new TextBlock
                {
                    Text = L10n.Get("token_insert"),
                    Opacity = 0.7,
                    TextWrapping = TextWrapping.Wrap,
                });
            }
            foreach (var identity in model.Tokens.Identities)
            {
                var captured = identity;
                // Identities are records, so the row equal in value to the selected one is marked. The
                // accent border shows which one it is.
                var chosen = model.Tokens.Selected == captured;
                // The selected identity's row has a 2-wide accent border; every other row has a
                // 1-wide hairline border.
                var row = new Button
                {
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                    Padding = new Thickness(12),
                    BorderBrush = Brandkit.Brush(chosen ? Brandkit.Accent : Brandkit.Hairline),
                    BorderThickness = new Thickness(chosen ? 2 : 1),
                    Content = new StackPanel
                    {
                        Children =
                        {
                            new TextBlock { Text = captured.CommonName, FontWeight = FontWeights.SemiBold },
                            new TextBlock
                            {
                                Text = captured.Issuer,
                                FontSize = 12, Opacity = 0.65,
                                TextWrapping = TextWrapping.Wrap,
                            },
                        },
                    },
                };
                // A click only calls Select. The page changes only when Refresh runs again.
                row.Click += (_, _) => model.Tokens.Select(captured);
                tokenPanel.Children.Add(row);
            }
            // Label and enabled state come from IsScanning at build time, so a scan already
            // running shows the pending text on a disabled button.
            var rescan = Fields.Quiet(model.Tokens.IsScanning
                ? L10n.Get("token_cei_contact_pending") : L10n.Get("settings_rescan"));
            rescan.IsEnabled = !model.Tokens.IsScanning;
            // The button is disabled and relabelled as soon as it is clicked. The finally block
            // rebuilds the page even when ScanAsync throws, and that rebuild replaces this button.
            rescan.Click += async (_, _) =>
            {
                rescan.IsEnabled = false;
                rescan.Content = L10n.Get("token_cei_contact_pending");
                try { await model.Tokens.ScanAsync(); }
                finally { Refresh(); }
            };
            tokenPanel.Children.Add(rescan);
            host.Children.Add(Card(tokenPanel));

            // The identity card's chip: the row that opens the card reader.
            var contact = new StackPanel { Spacing = 10 };
            contact.Children.Add(new TextBlock
            {
                Text = L10n.Get("settings_cei_contact"),
                FontWeight = FontWeights.SemiBold,
            });
            // The card row reuses the index's Row builder. Its action is the openCard callback,
            // which opens the card reader page.
            contact.Children.Add(Row(L10n.Get("settings_cei_card"), L10n.Get("card_read"),
                                     "\uE8C7", Brandkit.GoldInk, openCard));
            contact.Children.Add(new TextBlock
            {
                Text = L10n.Get("settings_cei_level"),
                FontSize = 12, Opacity = 0.6,
                TextWrapping = TextWrapping.Wrap,
            });
            host.Children.Add(Card(contact));
        }

        // Token changes may arrive off the UI thread: the page rebuilds on
        // the window's own loop.
        void OnTokens() =>
            host.DispatcherQueue.TryEnqueue(Refresh);
        // The event may fire off the UI thread, so OnTokens only queues Refresh onto the host's
        // dispatcher.
        model.Tokens.Changed += OnTokens;
        // When Swap removes this page, Unloaded takes the handler off, so the token service stops
        // rebuilding a page that is no longer shown.
        host.Unloaded += (_, _) => model.Tokens.Changed -= OnTokens;

        Refresh();
        return host;
    }

    private static UIElement Diagnostics(AppModel model)
    {
        // The log is read once here. That one read supplies the size line, the empty note and the
        // trace box.
        var panel = new StackPanel { Spacing = 14 };
        var logText = SignLog.Read();

        var toggle = new ToggleSwitch
        {
            Header = L10n.Get("diagnostics_record"),
            IsOn = model.Settings.DiagnosticsEnabled,
            OnContent = "", OffContent = "",
        };
        // The toggle writes the setting as soon as it is flipped.
        toggle.Toggled += (_, _) => model.Settings.DiagnosticsEnabled = toggle.IsOn;
        panel.Children.Add(Card(toggle,
            new TextBlock
            {
                Text = L10n.Get("diagnostics_record_hint"),
                Opacity = 0.65, FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
            }));

        var note = new TextBox
        {
            Header = L10n.Get("diagnostics_message_header"),
            PlaceholderText = L10n.Get("diagnostics_message"),
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 88,
            CornerRadius = new CornerRadius(12),
            Background = Brandkit.Brush(Brandkit.Ivory),
            BorderBrush = Brandkit.Brush(Brandkit.Hairline),
        };

        // Optional screenshot: pick an image and it is sent along with the
        // report, or change or remove it.
        byte[]? shot = null;
        // Shows the name of the picked file. It is empty when no screenshot is attached.
        var shotLabel = new TextBlock { Opacity = 0.65, FontSize = 12, TextWrapping = TextWrapping.Wrap };
        var attach = Fields.Quiet(L10n.Get("diagnostics_screenshot_add"));
        var remove = Fields.Quiet(L10n.Get("diagnostics_screenshot_remove"));
        remove.Visibility = Visibility.Collapsed;
        // A cancelled pick returns early and keeps any screenshot already attached. A picked file
        // is read fully into memory, and the controls switch to "change" and "remove".
        attach.Click += async (_, _) =>
        {
            var path = await PickImage();
            if (path == null) return;
            shot = await System.IO.File.ReadAllBytesAsync(path);
            shotLabel.Text = System.IO.Path.GetFileName(path);
            attach.Content = L10n.Get("diagnostics_screenshot_change");
            remove.Visibility = Visibility.Visible;
        };
        // Resets the attach controls to their starting state and drops the bytes.
        remove.Click += (_, _) =>
        {
            shot = null;
            shotLabel.Text = "";
            attach.Content = L10n.Get("diagnostics_screenshot_add");
            remove.Visibility = Visibility.Collapsed;
        };

        // What is sent along with the report, listed.
        var meta = new StackPanel { Spacing = 6 };
        // These lines show what the report will carry, using values taken when the page was built.
        meta.Children.Add(MetaLine(L10n.Get("diagnostics_included_version"),
            $"{Brand.Version} ({Brand.Build}) · Windows {AppUpdate.CurrentArch()}"));
        // The size is the character count of the log text read above, shown with a B suffix.
        meta.Children.Add(MetaLine(L10n.Get("diagnostics_included_trace"),
            logText.Length == 0 ? L10n.Get("diagnostics_empty") : $"{logText.Length} B"));
        meta.Children.Add(MetaLine(L10n.Get("diagnostics_included_device"),
            System.Environment.MachineName));
        meta.Children.Add(MetaLine(L10n.Get("diagnostics_included_account"),
            model.Account.User?.Email ?? L10n.Get("diagnostics_included_account_none")));
        meta.Children.Add(new TextBlock
        {
            Text = L10n.Get("diagnostics_included_hint"),
            Opacity = 0.6, FontSize = 11, TextWrapping = TextWrapping.Wrap,
        });

        var status = new TextBlock { TextWrapping = TextWrapping.Wrap };
        var send = Fields.Primary(L10n.Get("diagnostics_send"));
        // The log is read again at send time, so lines written after the page opened are included.
        // The note, the screenshot bytes, the account token and the names to redact go with it.
        send.Click += async (_, _) =>
        {
            try
            {
                send.IsEnabled = false;
                var reference = await DiagnosticsReporter.SendAsync(
                    SignLog.Read(), note.Text, shot, model.Account.Token, RedactNames(model));
                // On success, the reference returned by SendAsync is shown between the "sent" text
                // and its hint.
                status.Text = L10n.Get("diagnostics_sent") + "\n"
                              + reference + "\n"
                              + L10n.Get("diagnostics_sent_hint");
                status.Foreground = Brandkit.Brush(Brandkit.Success);
            }
            catch (System.Exception ex)
            {
                // Any exception, including a network failure, is shown as its message in the
                // danger color. The finally block re-enables Send on both paths.
                status.Text = ex.Message;
                status.Foreground = Brandkit.Brush(Brandkit.Danger);
            }
            finally { send.IsEnabled = true; }
        };

        var reportStack = new StackPanel { Spacing = 10 };
        reportStack.Children.Add(new TextBlock
        {
            Text = L10n.Get("diagnostics_send"),
            FontWeight = FontWeights.SemiBold,
        });
        reportStack.Children.Add(new TextBlock
        {
            Text = L10n.Get("diagnostics_send_hint"),
            Opacity = 0.65, FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
        });
        reportStack.Children.Add(note);
        reportStack.Children.Add(new TextBlock
        {
            Text = L10n.Get("diagnostics_message_hint"),
            Opacity = 0.55, FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
        });
        reportStack.Children.Add(attach);
        reportStack.Children.Add(remove);
        reportStack.Children.Add(shotLabel);
        reportStack.Children.Add(new TextBlock
        {
            Text = L10n.Get("diagnostics_screenshot_hint"),
            Opacity = 0.55, FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
        });
        reportStack.Children.Add(new TextBlock
        {
            Text = L10n.Get("diagnostics_included"),
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 4, 0, 0),
        });
        reportStack.Children.Add(meta);
        reportStack.Children.Add(send);
        reportStack.Children.Add(status);
        panel.Children.Add(Card(reportStack));

        // Read-only, so the trace can be selected and copied but not edited.
        var trace = new TextBox
        {
            Text = logText,
            IsReadOnly = true,
            AcceptsReturn = true,
            FontFamily = new FontFamily("Cascadia Mono"),
            FontSize = 11,
            MinHeight = 140,
            CornerRadius = new CornerRadius(12),
            Background = Brandkit.Brush(Brandkit.Ivory),
        };
        var clear = Fields.Quiet(L10n.Get("diagnostics_clear"));
        // Clears the stored log and the box. Sending afterwards reads the log again, so it gets
        // the cleared content.
        clear.Click += (_, _) => { SignLog.Clear(); trace.Text = ""; };
        var traceStack = new StackPanel { Spacing = 10 };
        traceStack.Children.Add(new TextBlock { Text = L10n.Get("diagnostics_trace"), FontWeight = FontWeights.SemiBold });
        // The empty note appears only when the log was empty at build time.
        if (logText.Length == 0)
            traceStack.Children.Add(new TextBlock { Text = L10n.Get("diagnostics_empty"), Opacity = 0.65 });
        traceStack.Children.Add(trace);
        traceStack.Children.Add(clear);
        panel.Children.Add(Card(traceStack));
        return panel;
    }

    // Everything in the report that names a person or a file: the signing
    // identity's name and issuer, the account, and the file names.
    private static IEnumerable<string> RedactNames(AppModel model)
    {
        // An iterator, so nothing here runs until the sequence is enumerated. The identity, the
        // account and the paths are read then, not when RedactNames is called.
        var identity = model.Tokens.Selected;
        if (identity != null)
        {
            yield return identity.CommonName;
            yield return identity.Issuer;
        }
        var user = model.Account.User;
        if (user != null)
        {
            yield return user.Email;
            yield return user.DisplayName;
        }
        // Only file names are yielded. The directories are left out of the list.
        if (model.SourcePath != null)
            yield return System.IO.Path.GetFileName(model.SourcePath);
        if (model.SignedPath != null)
            yield return System.IO.Path.GetFileName(model.SignedPath);
    }

    // A single image, picked with a picker bound to the main window.
    private static async System.Threading.Tasks.Task<string?> PickImage()
    {
        // With no main window there is nothing to bind the picker to, so it returns null, the same
        // as a cancelled pick.
        if (App.Window == null) return null;
        var picker = new Windows.Storage.Pickers.FileOpenPicker();
        // A desktop WinUI app must bind the picker to a window handle before showing it; the
        // picker fails without this binding.
        WinRT.Interop.InitializeWithWindow.Initialize(picker,
            WinRT.Interop.WindowNative.GetWindowHandle(App.Window));
        picker.FileTypeFilter.Add(".png");
        picker.FileTypeFilter.Add(".jpg");
        picker.FileTypeFilter.Add(".jpeg");
        // Cancelling yields a null file, and `?.` turns that into a null path.
        return (await picker.PickSingleFileAsync())?.Path;
    }

    // "About" and Update are one card: the mark, the name, the build, then
    // the update controls (or the Store note), the website and, where the
    // channel allows it, uninstall.
    private static UIElement About()
    {
        // A single tile holds the mark, the name, the build, the update controls, the website and,
        // on some channels, uninstall.
        var stack = new StackPanel
        {
            Spacing = 12,
            Padding = new Thickness(4, 4, 4, 8),
        };
        var column = new StackPanel { Spacing = 8 };

        // Medallion.Build never returns null: without its artwork it gives an empty square, which only
        // leaves an empty slot.
        var medallion = Medallion.Build(120, true);
        // Only a non-null medallion is centred.
        if (medallion != null)
            medallion.HorizontalAlignment = HorizontalAlignment.Center;
        column.Children.Add(medallion);
        column.Children.Add(new TextBlock
        {
            Text = Brand.DisplayName,
            FontSize = 28, FontWeight = FontWeights.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            Foreground = Brandkit.Brush(Brandkit.Ink),
        });
        column.Children.Add(new TextBlock
        {
            Text = string.Format(L10n.Get("about_developed"), Brand.LegalEntity),
            FontSize = 13,
            HorizontalAlignment = HorizontalAlignment.Center,
            Foreground = Brandkit.Brush(Brandkit.GoldInk),
        });
        // The same value appears in the Diagnostics version line.
        var arch = AppUpdate.CurrentArch();
        column.Children.Add(new Border
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 6, 0, 0),
            Padding = new Thickness(12, 5, 12, 5),
            CornerRadius = new CornerRadius(12),
            Background = Brandkit.Brush(Brandkit.Ivory),
            BorderBrush = Brandkit.Brush(Brandkit.Hairline),
            BorderThickness = new Thickness(1),
            Child = new TextBlock
            {
                Text = $"Windows {arch}  ·  {Brand.Version} ({Brand.Build})",
                FontSize = 12,
                Foreground = Brandkit.Brush(Brandkit.Ink),
                Opacity = 0.75,
            },
        });

        // Hidden until a check starts. After that it shows progress, the result or the release
        // notes.
        var status = new TextBlock
        {
            Text = "",
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            Foreground = Brandkit.Brush(Brandkit.Ink),
            Opacity = 0.7,
            Visibility = Visibility.Collapsed,
        };
        var bar = new ProgressBar
        {
            Minimum = 0, Maximum = 1,
            Height = 4, Width = 160,
            HorizontalAlignment = HorizontalAlignment.Center,
            Visibility = Visibility.Collapsed,
        };
        // Only Check is visible at first. Update Now and Later appear when a release is found.
        var check = Fields.Compact(L10n.Get("update_check"));
        var now = Fields.Compact(L10n.Get("update_now"));
        now.Background = Brandkit.Brush(Brandkit.AccentFill);
        now.Foreground = Brandkit.Brush(Colors.White);
        now.FontWeight = FontWeights.SemiBold;
        now.Visibility = Visibility.Collapsed;
        var later = Fields.Link(L10n.Get("update_later"));
        later.HorizontalAlignment = HorizontalAlignment.Center;
        later.Visibility = Visibility.Collapsed;

        // Builds from the Store are updated by the Store; the others check
        // and install from the site.
        var updates = new StackPanel
        {
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 4, 0, 0),
        };
        // The check and install controls are added only on channels that allow site updates. Other
        // channels get a note and a button that opens the Store.
        if (AppChannel.AllowsSiteUpdates)
        {
            updates.Children.Add(check);
            updates.Children.Add(bar);
            updates.Children.Add(status);
            updates.Children.Add(now);
            updates.Children.Add(later);
        }
        else
        {
            updates.Children.Add(new TextBlock
            {
                Text = L10n.Get("store_updates"),
                FontSize = 12, TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                Foreground = Brandkit.Brush(Brandkit.Ink), Opacity = 0.7,
            });
            var store = Fields.Compact(L10n.Get("store_open"));
            store.Click += (_, _) =>
            {
                // The launch task is discarded, so the click does not wait for it and does not see
                // its result.
                _ = Windows.System.Launcher.LaunchUriAsync(
                    new System.Uri(AppChannel.StoreProtocol));
            };
            updates.Children.Add(store);
        }
        column.Children.Add(updates);

        column.Children.Add(new HyperlinkButton
        {
            Content = Brand.WebsiteHost,
            NavigateUri = Brand.WebsiteUrl,
            HorizontalAlignment = HorizontalAlignment.Center,
            Foreground = Brandkit.Brush(Brandkit.Accent),
        });

        // Uninstall stands at the bottom as a plain link, only on channels
        // that allow the app to remove itself.
        if (AppChannel.AllowsSelfUninstall)
        {
            var uninstall = Fields.Link(L10n.Get("uninstall"));
            uninstall.HorizontalAlignment = HorizontalAlignment.Center;
            uninstall.Foreground = Brandkit.Brush(Brandkit.DangerInk);
            // Fire and forget. Confirming and removing the app are left to Uninstaller.
            uninstall.Click += (_, _) => { _ = Uninstaller.ConfirmAndRunAsync(false); };
            column.Children.Add(uninstall);
        }

        // The update functions below use the controls already placed in this tile.
        stack.Children.Add(Tile(column, new Thickness(20, 18, 20, 16)));

        // Puts the row back to its first state: Check visible and enabled, everything else hidden.
        void ResetUpdateRow()
        {
            check.Visibility = Visibility.Visible;
            check.IsEnabled = true;
            now.Visibility = Visibility.Collapsed;
            later.Visibility = Visibility.Collapsed;
            bar.Visibility = Visibility.Collapsed;
            status.Visibility = Visibility.Collapsed;
        }

        // Has three outcomes. If the check fails, an error shows and Check is enabled again. If no
        // release is available, "up to date" shows. If a release is found, its description
        // replaces Check with Update Now and Later.
        async void OnCheck(object sender, RoutedEventArgs args)
        {
            check.IsEnabled = false;
            status.Visibility = Visibility.Visible;
            status.Text = L10n.Get("update_checking");
            status.Foreground = Brandkit.Brush(Brandkit.Ink);
            status.Opacity = 0.7;
            if (!await AppUpdate.Current.CheckAsync())
            {
                status.Text = L10n.Get("update_check_failed");
                status.Foreground = Brandkit.Brush(Brandkit.Danger);
                status.Opacity = 1;
                check.IsEnabled = true;
                return;
            }
            var release = AppUpdate.Current.Available;
            if (release == null)
            {
                status.Text = L10n.Get("update_current");
                status.Foreground = Brandkit.Brush(Brandkit.Success);
                status.Opacity = 1;
                check.IsEnabled = true;
                return;
            }
            // Replace is used instead of string.Format, so other braces in the localized text are
            // left alone. {0} and {1} become the new version and build, and {2} and {3} the
            // running ones.
            var body = L10n.Get("update_body")
                .Replace("{0}", release.Version)
                .Replace("{1}", release.Build)
                .Replace("{2}", Brand.Version)
                .Replace("{3}", Brand.Build);
            // Notes are added only when they have content, after a blank line and a heading, with
            // surrounding whitespace trimmed.
            if (!string.IsNullOrWhiteSpace(release.Notes))
                body = body + "\n\n" + L10n.Get("update_notes") + "\n" + release.Notes.Trim();
            status.Text = body;
            status.Foreground = Brandkit.Brush(Brandkit.Ink);
            status.Opacity = 0.85;
            check.Visibility = Visibility.Collapsed;
            now.Visibility = Visibility.Visible;
            later.Visibility = Visibility.Visible;
        }

        // Disables both choices for the length of the download. A Progress created on the UI
        // thread sends its reports back to that thread, so the bar can be set directly, and the
        // bar's 0 to 1 range matches the reported value.
        async void OnApply(object sender, RoutedEventArgs args)
        {
            now.IsEnabled = false;
            later.IsEnabled = false;
            bar.Visibility = Visibility.Visible;
            status.Text = L10n.Get("update_downloading");
            try
            {
                var progress = new System.Progress<double>(value => bar.Value = value);
                // Uses CancellationToken.None, so the download has no cancel path.
                var path = await AppUpdate.Current.DownloadAsync(progress, System.Threading.CancellationToken.None);
                status.Text = L10n.Get("update_installing");
                // Apply runs only after the download returns a path. The window is then asked to
                // show its relaunch prompt.
                AppUpdate.Apply(path);
                App.Window?.ShowUpdateRelaunch();
            }
            catch (System.Exception ex)
            {
                // Failures are written to the sign log with an "[update]" prefix. The two buttons
                // are enabled again so the user can retry.
                SignLog.Line("[update] apply " + ex.Message);
                status.Text = L10n.Get("update_failed");
                status.Foreground = Brandkit.Brush(Brandkit.Danger);
                now.IsEnabled = true;
                later.IsEnabled = true;
            }
        }

        // The handlers are attached after both functions are declared and the controls are built.
        check.Click += OnCheck;
        now.Click += OnApply;
        // Records the reminder and then hides everything except Check.
        later.Click += (_, _) =>
        {
            AppUpdate.Current.RemindLater();
            ResetUpdateRow();
        };
        return stack;
    }

    /// <summary>
    /// A rounded ivory tile. Callers that pass `gold` get the gold hairline.
    /// </summary>
    private static Border Tile(UIElement child, Thickness padding, bool gold = false)
        => new()
        {
            Child = child,
            Padding = padding,
            CornerRadius = new CornerRadius(20),
            Background = Brandkit.Brush(Brandkit.Ivory),
            // A half-alpha gold hairline when asked for, the usual hairline
            // otherwise.
            BorderBrush = gold
                ? new SolidColorBrush(Color.FromArgb(115, 0xB8, 0x8F, 0x42))
                : Brandkit.Brush(Brandkit.Hairline),
            BorderThickness = new Thickness(1),
        };

    // Several rows in one card, hairline-divided.
    private static Border Group(params UIElement[] rows)
    {
        // A divider goes only between rows, never after the last one: two rows give row, divider,
        // row. The 52 left margin is the row's 12 padding plus the 28 icon plus the text's 12
        // margin, so the divider starts where the titles start.
        var stack = new StackPanel();
        for (var i = 0; i < rows.Length; i++)
        {
            stack.Children.Add(rows[i]);
            if (i < rows.Length - 1)
                stack.Children.Add(new Border
                {
                    Height = 1,
                    Background = Brandkit.Brush(Brandkit.Hairline),
                    Margin = new Thickness(52, 0, 0, 0),
                });
        }
        return new Border
        {
            Child = stack,
            CornerRadius = new CornerRadius(14),
            Background = Brandkit.Brush(Brandkit.Paper),
            BorderBrush = Brandkit.Brush(Brandkit.Hairline),
            BorderThickness = new Thickness(1),
        };
    }

    // One navigation row: the glyph in a tinted capsule, title, optional
    // subtitle and a chevron.
    private static Border Row(string title, string? subtitle, string glyph, Color tint, System.Action open)
    {
        // A 28-square tinted capsule that holds the glyph scaled to 13.
        var icon = new Border
        {
            Width = 28, Height = 28, CornerRadius = new CornerRadius(7),
            Background = Brandkit.Brush(tint),
            Child = new Viewbox
            {
                Width = 13, Height = 13,
                Child = Glyphs.Icon(glyph, 13, Brandkit.Brush(Colors.White)),
            },
            VerticalAlignment = VerticalAlignment.Center,
        };
        var texts = new StackPanel
        {
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new TextBlock { Text = title },
            },
        };
        // Skipped when the subtitle is null or empty, as for History and Diagnostics, so the title
        // stays vertically centred. A subtitle that is given is cut to one line.
        if (!string.IsNullOrEmpty(subtitle))
            texts.Children.Add(new TextBlock
            {
                Text = subtitle, FontSize = 12, Opacity = 0.6,
                MaxLines = 1,
            });
        var chevron = new TextBlock
        {
            Text = "\u203A", FontSize = 20, Opacity = 0.35,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var grid = new Grid
        {
            Padding = new Thickness(12, 10, 12, 10),
        };
        // The icon and the chevron take auto columns at the ends. The text takes the star column
        // between them.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(icon);
        var textsHost = new Border { Child = texts, Margin = new Thickness(12, 0, 8, 0) };
        Grid.SetColumn(textsHost, 1);
        grid.Children.Add(textsHost);
        Grid.SetColumn(chevron, 2);
        grid.Children.Add(chevron);
        // A transparent brush, unlike no brush, makes the whole row respond to hit tests,
        // including the empty space between its parts.
        var row = new Border
        {
            Child = grid,
            Background = Brandkit.Brush(Colors.Transparent),
        };
        // Marking the press handled keeps it from reaching the scrim behind the panel, which would
        // close the sheet.
        row.PointerPressed += (_, e) => { e.Handled = true; open(); };
        return row;
    }
}
