/*
 * Builds two full-window overlays: a prompt offering a newer release and a countdown shown before
 * the app relaunches. Each returns a Grid in which a dimming scrim sits under a centred card, and
 * the caller places it in the window. In the prompt, "Update now" downloads the release through
 * AppUpdate.Current while the progress bar fills, then applies it and calls onApplied. A failure
 * logs the error and re-enables both buttons. "Later" records the reminder before calling onLater,
 * and the countdown calls quit after three one-second ticks of a timer that starts as soon as
 * Relaunch is called.
 */
using System;
using System.Threading;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace WelveLio.Win;

/// <summary>
/// The update prompt and the relaunch countdown. "Update now" downloads and applies the
/// release, showing progress on a thin bar; "Later" asks to be reminded again later.
/// </summary>
internal static class UpdateSheet
{
    /// <summary>A full-window scrim with a centred card offering the update.</summary>
    public static UIElement Build(AppRelease release, Action onLater, Action onApplied)
    {
        // Children of the Grid share one cell and draw in insertion order, so the scrim must be
        // added before the card to sit beneath it.
        var layer = new Grid();
        // The scrim is a wash of the near-black seal ink, dimming the window behind the card.
        layer.Children.Add(new Border
        {
            Background = Brandkit.Brush(Brandkit.Wash(Brandkit.SealInk, 0x8C)),
        });

        var stack = new StackPanel
        {
            Spacing = 16, MaxWidth = 420,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        };

        // Medallion.Build never returns null (an empty square without its artwork), so no null reaches
        // Children.Add.
        var seal = Medallion.Build(92, true);
        // The null check only guards the alignment setter; the element is added to the stack
        // either way.
        if (seal is not null) { seal.HorizontalAlignment = HorizontalAlignment.Center; }
        stack.Children.Add(seal!);

        stack.Children.Add(new TextBlock
        {
            Text = L10n.Get("update_title"), FontSize = 26, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap, Foreground = Brandkit.Brush(Brandkit.Ink),
        });

        // Placeholders are replaced by plain string substitution, so a missing {n} in the
        // translation just leaves that value out rather than throwing; {2} and {3} are this build's
        // own version and build.
        var line = L10n.Get("update_body")
            .Replace("{0}", release.Version).Replace("{1}", release.Build)
            .Replace("{2}", Brand.Version).Replace("{3}", Brand.Build);
        stack.Children.Add(new TextBlock
        {
            Text = line, FontSize = 14, Opacity = 0.72, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            Foreground = Brandkit.Brush(Brandkit.Ink),
        });

        // Null, empty or whitespace-only notes skip the whole notes card, so no empty bordered box
        // appears.
        if (!string.IsNullOrWhiteSpace(release.Notes))
        {
            var card = new StackPanel { Spacing = 6 };
            card.Children.Add(new TextBlock
            {
                Text = L10n.Get("update_notes"), FontSize = 11, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                CharacterSpacing = 40, Opacity = 0.55, HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center,
                Foreground = Brandkit.Brush(Brandkit.GoldInk),
            });
            // With LineHeight 20 and MaxHeight 140, about seven lines of notes fit; longer notes
            // are cut off because there is no scroll viewer.
            card.Children.Add(new TextBlock
            {
                Text = release.Notes.Trim(), FontSize = 14, LineHeight = 20, TextWrapping = TextWrapping.Wrap,
                HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center,
                MaxHeight = 140,
                Foreground = Brandkit.Brush(Brandkit.Ink),
            });
            stack.Children.Add(new Border
            {
                Child = card,
                Background = Brandkit.Brush(Brandkit.Ivory),
                BorderBrush = Brandkit.Brush(Brandkit.Hairline), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(16), Padding = new Thickness(16, 12, 16, 14),
                HorizontalAlignment = HorizontalAlignment.Stretch,
            });
        }

        // The range 0 to 1 means the download reports progress as a fraction: a report of 0.25
        // fills a quarter of the bar. Collapsed takes no layout space until the download starts.
        var bar = new ProgressBar 
        { 
            Minimum = 0, 
            Maximum = 1, 
            Value = 0, 
            Height = 6, 
            Visibility = Microsoft.UI.Xaml.Visibility.Collapsed,
        };
        stack.Children.Add(bar);

        // The status line stays collapsed until a download begins; it then shows downloading,
        // installing or failure text.
        var status = new TextBlock
        {
            FontSize = 13, Opacity = 0.7,
            HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            Visibility = Microsoft.UI.Xaml.Visibility.Collapsed,
        };
        stack.Children.Add(status);

        var now = new Button
        {
            Content = L10n.Get("update_now"), HorizontalAlignment = HorizontalAlignment.Stretch, MinHeight = 52,
            CornerRadius = new CornerRadius(26),
            Background = Brandkit.Brush(Brandkit.Crimson), Foreground = Brandkit.Brush(Microsoft.UI.Colors.White),
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, FontSize = 16,
        };

        // Stretching matches the width of the "Update now" button above it.
        var later = Fields.Quiet(L10n.Get("update_later"));
        later.HorizontalAlignment = HorizontalAlignment.Stretch;

        now.Click += async (_, _) =>
        {
            // Both buttons are disabled first so a second click cannot start another download and
            // the sheet cannot be dismissed mid-update.
            now.IsEnabled = false; later.IsEnabled = false;
            bar.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
            status.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
            status.Text = L10n.Get("update_downloading");
            status.Foreground = Brandkit.Brush(Brandkit.Ink);

            try
            {
                // Progress<T> captures the synchronization context of the thread that creates it,
                // here the UI thread. Its callbacks therefore run on the UI thread, where
                // bar.Value may be set.
                var progress = new Progress<double>(value => bar.Value = value);
                // With CancellationToken.None the download cannot be cancelled from this sheet; it
                // runs until it returns a path or throws.
                var path = await AppUpdate.Current.DownloadAsync(progress, CancellationToken.None);
                status.Text = L10n.Get("update_installing");
                // An exception thrown by Apply is caught by the same handler, so onApplied runs
                // only if both the download and Apply return normally.
                AppUpdate.Apply(path);
                onApplied();
            }
            catch (Exception ex)
            {
                // The log receives only the exception message; the user sees the generic localized
                // failure text.
                SignLog.Line($"[update] apply {ex.Message}");
                status.Text = L10n.Get("update_failed");
                status.Foreground = Brandkit.Brush(Brandkit.Danger);
                // Re-enabling both buttons lets the user retry or choose Later. The bar stays
                // visible at the last fraction reported.
                now.IsEnabled = true; later.IsEnabled = true;
            }
        };
        // RemindLater runs before onLater, so the reminder is recorded before the caller removes
        // the sheet.
        later.Click += (_, _) => { AppUpdate.Current.RemindLater(); onLater(); };

        stack.Children.Add(now);
        stack.Children.Add(later);

        var panel = new Border
        {
            Child = stack, Background = Brandkit.Brush(Brandkit.Paper),
            BorderBrush = new SolidColorBrush(Color.FromArgb(0x5A, 0xB8, 0x8F, 0x42)), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(28), Padding = new Thickness(36, 32, 36, 28),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, MaxWidth = 480,
        };
        layer.Children.Add(panel);
        return layer;
    }

    /// <summary>
    /// Full-window countdown from 3, one second per step; at zero the timer stops and
    /// <paramref name="quit"/> is called.
    /// </summary>
    public static UIElement Relaunch(Action quit)
    {
        // The same scrim as in Build dims the window behind the countdown card.
        var layer = new Grid();
        layer.Children.Add(new Border
        {
            Background = Brandkit.Brush(Brandkit.Wash(Brandkit.SealInk, 0x8C)),
        });

        // The Tick handler captures and decrements this counter. The two labels below start at "3"
        // to match it.
        int left = 3;
        var count = new TextBlock
        {
            Text = "3", FontSize = 56, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            Foreground = Brandkit.Brush(Brandkit.GoldInk),
        };
        var tick = new TextBlock 
        {
            Text = L10n.Get("update_relaunch_in").Replace("{0}", "3"),
            FontSize = 16, 
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center, 
            TextAlignment = TextAlignment.Center,
            Foreground = Brandkit.Brush(Brandkit.GoldInk),
        };

        // DispatcherTimer raises Tick on the UI thread, so the handler can update the labels
        // directly.
        var timer = new Microsoft.UI.Xaml.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        timer.Tick += (_, _) =>
        {
            left -= 1;
            // Trace: the first tick makes left 2 and the second makes it 1, both updating the
            // labels. The third makes it 0, stops the timer and calls quit before any label is
            // updated, so "0" is never shown.
            if (left <= 0)
            {
                timer.Stop();
                quit();
                return;
            }
            count.Text = left.ToString();
            tick.Text = L10n.Get("update_relaunch_in").Replace("{0}", left.ToString());
        };
        // The timer starts at construction, not when the layer is displayed, so the three seconds
        // run from this call.
        timer.Start();

        var stack = new StackPanel
        {
            Spacing = 14, MaxWidth = 400,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        };
        var seal = Medallion.Build(92, true);
        if (seal is not null) { seal.HorizontalAlignment = HorizontalAlignment.Center; }
        stack.Children.Add(seal!);
        stack.Children.Add(new TextBlock
        {
            Text = L10n.Get("update_relaunch_title"), FontSize = 26, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap, Foreground = Brandkit.Brush(Brandkit.Ink),
        });
        stack.Children.Add(new TextBlock
        {
            Text = L10n.Get("update_relaunch_body"), FontSize = 14, Opacity = 0.72,
            TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            Foreground = Brandkit.Brush(Brandkit.Ink),
        });
        stack.Children.Add(count);
        stack.Children.Add(tick);
        stack.Children.Add(new TextBlock
        {
            Text = L10n.Get("update_relaunch_wait"), FontSize = 13, Opacity = 0.65,
            TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            Foreground = Brandkit.Brush(Brandkit.Ink),
        });

        // The card repeats the paper background, border, corner radius and padding of the update
        // prompt, so both overlays look the same.
        var card = new Border
        {
            Child = stack, Background = Brandkit.Brush(Brandkit.Paper),
            BorderBrush = new SolidColorBrush(Color.FromArgb(0x5A, 0xB8, 0x8F, 0x42)), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(28), Padding = new Thickness(36, 32, 36, 28),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, MaxWidth = 480,
        };
        layer.Children.Add(card);
        return layer;
    }
}
