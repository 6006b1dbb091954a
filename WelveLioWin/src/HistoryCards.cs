using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace WelveLio.Win;

// The notarizations list as cards: each card is a document, its verification mark,
// and who signed it when. It touches no host state, so callers just choose padding.
internal static class HistoryCards
{
    // The empty state: says what the archive will hold, in the well-and-copy notation.
    public static FrameworkElement Empty()
    {
        var stack = new StackPanel { Spacing = 10, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Padding = new(24) };
        stack.Children.Add(Glyphs.Well("\uE8A5", Brandkit.GoldInk, 56));
        stack.Children.Add(new TextBlock { Text = L10n.Get("history_empty"), FontSize = 20, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center, Foreground = Brandkit.Brush(Brandkit.Ink) });
        stack.Children.Add(new TextBlock { Text = L10n.Get("history_empty_hint"), Opacity = 0.58, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, MaxWidth = 320, HorizontalAlignment = HorizontalAlignment.Center });
        return stack;
    }

    // Every row is one notarization: what was signed, by whom, when, and how it verifies.
    // `padded` frames the list with its own heading and scroll; unpadded returns it bare
    // for a host that already supplies chrome and scrolling. Tapping a card opens the file.
    public static UIElement Build(IReadOnlyList<SignedRecord> records, bool padded = true)
    {
        // An empty list shows the hint in both modes, so an unpadded host gets the hint rather
        // than a blank area, and no heading is added.
        if (records.Count == 0) return HistoryCards.Empty();

        // The width cap keeps cards readable on wide windows. Padding is added only when this
        // method also supplies the heading and scrolling.
        var list = new StackPanel { Spacing = 8, Padding = padded ? new(22) : new(0), MaxWidth = 640, HorizontalAlignment = HorizontalAlignment.Center };
        if (padded)
            list.Children.Add(new TextBlock { Text = L10n.Get("history_title"), FontSize = 22, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, Margin = new(4, 4, 4, 8), Foreground = Brandkit.Brush(Brandkit.Ink) });

        foreach (var record in records)
        {
            var grid = new Grid { ColumnSpacing = 12 };
            // The text column takes the remaining width and the mark column sizes to the glyph, so
            // long file names wrap while the mark stays at the right edge.
            grid.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });

            var copy = new StackPanel { Spacing = 2 };
            copy.Children.Add(new TextBlock { Text = record.FileName, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Foreground = Brandkit.Brush(Brandkit.Ink) });
            copy.Children.Add(new TextBlock { Text = record.Signer, FontSize = 12, Opacity = 0.62, TextWrapping = TextWrapping.Wrap });
            // A short date and time for display.
            copy.Children.Add(new TextBlock { Text = record.SignedAt.ToString("g"), FontSize = 11, Opacity = 0.45 });
            grid.Children.Add(copy);

            var mark = Glyphs.SignedMark(record.Verified, 22);
            mark.VerticalAlignment = VerticalAlignment.Center;
            // The tooltip key follows the same Verified flag as the glyph, so the mark and its
            // text always agree.
            ToolTipService.SetToolTip(mark, L10n.Get(record.Verified ? "vault_signed": "vault_signed_problem"));
            Grid.SetColumn(mark, 1);
            grid.Children.Add(mark);

            var cardBorder = new Border
            {
                Padding = new(14, 12, 14, 12),
                CornerRadius = new(14),
                Background = Brandkit.Brush(Brandkit.Paper), BorderBrush = Brandkit.Brush(Brandkit.Hairline), BorderThickness = new(1),
                Child = grid,
            };
            var captured = record;
            // Nothing happens when Path is null, empty, or the file no longer exists on disk.
            // UseShellExecute is needed so the document opens in its associated app instead of
            // being started as a program.
            cardBorder.Tapped += (_, _) => { if (captured.Path is { Length: > 0 } p && File.Exists(p)) Process.Start(new ProcessStartInfo(p) { UseShellExecute = true }); };
            list.Children.Add(cardBorder);
        }
        if (!padded) return list;
        // Only the padded form scrolls itself. An unpadded list relies on its host to scroll.
        return new ScrollViewer { Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }
}
