using System;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using WelveLio.Pdf;
using Windows.Foundation;
using FontStyle = Windows.UI.Text.FontStyle;
using FontWeight = Windows.UI.Text.FontWeight;

namespace WelveLio.Win;

// The live preview of the signature stamp. Each style is a real composition —
// paper, border, monogram, seal and rules — so the preview shows where the
// signer's name lands and what the page will carry.
internal static class StampChip
{
    // The chip is sized from its height; the width follows the stamp's aspect.
    public static FrameworkElement Build(string name, StampMeta meta, StampTheme theme, double height = 86) // noqa: MA0051
    {
        // The scale factor s is 1 at a height of 92, and every size below is multiplied by it. At
        // the default height of 86, s is about 0.935 and width is about 299.1.
        var s = height / 92.0;
        // The width is a fixed multiple of the height, so the aspect never depends on the name or
        // the theme. At height 92 the width is 320.
        var width = height * StampMetrics.Aspect;
        // A hyphenated name gets a zero-width break point after the hyphen so the
        // wrap can land mid-name instead of pushing past the chip's right edge.
        var display = SoftBreak(string.IsNullOrWhiteSpace(name) ? "WelveLio" : name);

        var chip = theme switch
        {
            StampTheme.Certificate => Certificate(display, meta, s),
            StampTheme.Standard => AcrobatFamily(display, meta, s, pecete: true),
            StampTheme.Initials => AcrobatFamily(display, meta, s, pecete: false),
            StampTheme.Classic => Classic(display, meta, s),
            StampTheme.Monoline => Monoline(display, meta, s),
            StampTheme.Notary => Notary(display, meta, s),
            StampTheme.Executive => Executive(display, meta, s),
            StampTheme.Autograph => Autograph(display, meta, s),
            StampTheme.Invisible => Invisible(s),
            _ => Certificate(display, meta, s),
        };

        // Every theme lands in the same box, so the mark that goes down is the
        // one that was seen.
        Fit(chip, width, height);
        // The accessible name comes from the theme's title and never from the signer's name. Both
        // keys must exist in L10n, and the first string must contain a {0} placeholder, or
        // string.Format throws.
        AutomationProperties.SetName(chip, string.Format(L10n.Get("a11y_stamp_preview"), L10n.Get(StampThemes.TitleKey(theme))));
        return chip;
    }

    // The chip is pinned to one size at every bound, so it never remeasures from
    // the name. UseLayoutRounding keeps the edge off a fractional pixel.
    private static void Fit(Border chip, double width, double height)
    {
        // Width, Min and Max are all set to the same value. A long name or a wide child cannot
        // stretch the chip, and a parent cannot squeeze it either.
        chip.Width = width;
        chip.Height = height;
        chip.MaxWidth = width;
        chip.MaxHeight = height;
        chip.MinWidth = width;
        chip.MinHeight = height;
        chip.UseLayoutRounding = true;
    }

    // Acrobat's own look on a plain sheet: a faded seal behind the signing block
    // for a pecete, the "TS" mark for a drawn field.
    private static Border AcrobatFamily(string name, StampMeta meta, double s, bool pecete)
    {
        var mark = 30.0 * s;
        FrameworkElement glyph;
        if (pecete)
        {
            glyph = Medallion.Build(mark);
        }
        else
        {
            glyph = new Viewbox
            {
                Height = mark * 0.92,
                Width = mark * 1.35,
                Stretch = Stretch.Uniform,
                Child = new TextBlock
                {
                    Text = "TS",
                    FontSize = 28,
                    FontWeight = FontWeights.Bold,
                    Foreground = Brandkit.Brush(Pink),
                },
            };
        }
        // The seal is a watermark: at 32% it sits behind the signing block.
        if (pecete)
        {
            // Only the seal is faded. The "TS" mark for a drawn field keeps full opacity.
            glyph.Opacity = 0.32;
        }
        glyph.HorizontalAlignment = HorizontalAlignment.Center;

        // Hit testing is off for the mark stack, so it never catches input meant for the columns
        // drawn over it.
        var markStack = new StackPanel { Spacing = 1.2 * s, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false };
        markStack.Children.Add(glyph);
        // The address sits under the mark, behind the signing block.
        markStack.Children.Add(new TextBlock { Text = "stamp.example", FontSize = Math.Max(7.5, 8.5 * s), Foreground = Brandkit.Brush(Pink), HorizontalAlignment = HorizontalAlignment.Center });

        var nameBlock = new TextBlock
        {
            Text = name,
            FontSize = 17 * s,
            Foreground = Brandkit.Brush(Colors.Black),
            TextWrapping = TextWrapping.Wrap,
            MaxLines = 3,
            TextTrimming = TextTrimming.CharacterEllipsis, // noqa: Wpf0007
            VerticalAlignment = VerticalAlignment.Center,
        };
        // These labels are fixed English text and do not go through L10n. The reason and location
        // lines are left out when they are null or empty.
        var details = "Digitally signed by " + name + "\nDate: " + StampAppearance.AdobeDate(DateTime.Now);
        if (!string.IsNullOrEmpty(meta.Reason)) details += "\nReason: " + meta.Reason;
        if (!string.IsNullOrEmpty(meta.Location)) details += "\nLocation: " + meta.Location;
        var detailsBlock = new TextBlock
        {
            Text = details,
            FontSize = 8.4 * s,
            LineHeight = 10.4 * s,
            Foreground = Brandkit.Brush(Colors.Black),
            TextWrapping = TextWrapping.Wrap,
            MaxLines = 7,
            TextTrimming = TextTrimming.None, // noqa: Wpf0007
            VerticalAlignment = VerticalAlignment.Center,
        };

        // The name and the details share two equal columns over the mark.
        var columns = new Grid { ColumnSpacing = 8 * s };
        columns.ColumnDefinitions.Add(new ColumnDefinition());
        columns.ColumnDefinitions.Add(new ColumnDefinition());
        columns.Children.Add(nameBlock);
        Grid.SetColumn(detailsBlock, 1);
        columns.Children.Add(detailsBlock);

        var block = new Grid { Padding = new Thickness(8 * s, 4 * s, 8 * s, 4 * s) };
        // Both children share the single cell of this grid. The mark is added first so it draws
        // underneath, and the columns added after it cover it.
        block.Children.Add(markStack);
        block.Children.Add(columns);
        return Sheet(block, Colors.White);
    }

    private static Border Certificate(string name, StampMeta meta, double s)
    {
        // The accent bar sits in its own auto-sized column beside the text.
        var accent = new Rectangle
        {
            Width = Math.Max(1.8, 3 * s),
            Fill = Brandkit.Brush(Brandkit.Crimson),
        };
        var stack = new StackPanel { Spacing = 2 * s, VerticalAlignment = VerticalAlignment.Center };
        // CharacterSpacing is measured in thousandths of an em, so a tracking of 1.4 becomes 140,
        // which is 0.14 em.
        stack.Children.Add(Label(SignedWord(), 7 * s, Brandkit.Crimson, FontWeights.Bold, 1.4));
        stack.Children.Add(NameLine(name, 17.5 * s, Brandkit.SealInk, serif: true));
        stack.Children.Add(new Rectangle { Height = Math.Max(0.4, 0.5 * s), Fill = Brandkit.Brush(Brandkit.Gold), Margin = new Thickness(0, 2 * s, 0, 2 * s) });
        stack.Children.Add(Tiny(StampAppearance.FriendlyDate(DateTime.Now), 8.1 * s, Windows.UI.Color.FromArgb(200, 23, 20, 20)));
        stack.Children.Add(Footer("WelveLio  ·  stamp.example", meta, Brandkit.SealGoldInk, Windows.UI.Color.FromArgb(170, 23, 20, 20), 6.8 * s));
        var inner = new Grid();
        // The accent column is sized to the bar's own width, and the text column takes all the
        // remaining space.
        inner.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        inner.ColumnDefinitions.Add(new ColumnDefinition());
        inner.Children.Add(accent);
        var rightPad = new Border { Child = stack, Padding = new Thickness(14 * s, 0, 12 * s, 0) };
        Grid.SetColumn(rightPad, 1);
        inner.Children.Add(rightPad);
        // Each stroke has a floor, so at small scales the border still shows. At s = 0.5 the
        // stroke is 0.5 rather than 0.4.
        return Plate(inner, Brandkit.SealIvory, Brandkit.Gold, pad: 5 * s, strokeWidth: Math.Max(0.5, 0.8 * s));
    }

    // Acrobat's "Standard Business" look: an italic serif name on the left, the
    // signed-by, date, reason and location lines on the right, split by a rule.
    private static Border Classic(string name, StampMeta meta, double s)
    {
        var left = new StackPanel { Spacing = 3 * s, VerticalAlignment = VerticalAlignment.Center };
        // With DownOnly, the Viewbox shrinks a two-line name that is too wide for the left column
        // but never enlarges a short one.
        var title = new Viewbox
        {
            Stretch = Stretch.Uniform,
            StretchDirection = StretchDirection.DownOnly,
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = NameLine(TwoLineName(name), 15 * s, Windows.UI.Color.FromArgb(0xFF, 0x0F, 0x0F, 0x14), serif: true, italic: true, maxLines: 2),
        };
        left.Children.Add(title);
        // A grey rule under the name, then the address.
        left.Children.Add(new Rectangle { Height = Math.Max(0.35, 0.6 * s), Fill = new SolidColorBrush(Windows.UI.Color.FromArgb(0xFF, 0xA3, 0xA3, 0xA3)) });
        left.Children.Add(Tiny("stamp.example", Math.Max(8, 6.8 * s), Windows.UI.Color.FromArgb(0xFF, 0x6E, 0x6E, 0x6E)));

        var right = new StackPanel { Spacing = 1.5 * s, VerticalAlignment = VerticalAlignment.Center };
        // The signed-by line may wrap to three lines with no ellipsis. Text past the third line is
        // cut off.
        right.Children.Add(Wrap(L10n.Get("stamp_signedBy") + " " + name, 8 * s, Windows.UI.Color.FromArgb(0xFF, 0x1A, 0x1A, 0x1F), 3));
        right.Children.Add(Tiny("Date: " + StampAppearance.AdobeDate(DateTime.Now), 8 * s, Windows.UI.Color.FromArgb(0xFF, 0x1A, 0x1A, 0x1F)));
        if (!string.IsNullOrEmpty(meta.Reason)) right.Children.Add(Tiny(L10n.Get("settings_reason") + ": " + meta.Reason, 8 * s, Windows.UI.Color.FromArgb(0xFF, 0x1A, 0x1A, 0x1F)));
        if (!string.IsNullOrEmpty(meta.Location)) right.Children.Add(Tiny(L10n.Get("settings_location") + ": " + meta.Location, 8 * s, Windows.UI.Color.FromArgb(0xFF, 0x1A, 0x1A, 0x1F)));

        // The left column takes 0.44 of the star width, a single rule divides
        // the columns, and the right column takes the rest.
        var grid = new Grid();
        // The left column has weight 0.44 against the right column's implicit weight of 1, so the
        // left takes about 31% of the width left after the divider.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.44, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.Children.Add(new Border { Child = left, Padding = new Thickness(9 * s, 0, 4 * s, 0) });
        // The vertical margin stops the divider short of the top and bottom edges.
        var divider = new Rectangle { Width = Math.Max(0.5, 0.6 * s), Fill = new SolidColorBrush(Windows.UI.Color.FromArgb(0x46, 0, 0, 0)), Margin = new Thickness(0, 8 * s, 0, 8 * s) };
        Grid.SetColumn(divider, 1);
        grid.Children.Add(divider);
        var rightPad = new Border { Child = right, Padding = new Thickness(8 * s, 0, 8 * s, 0) };
        Grid.SetColumn(rightPad, 2);
        grid.Children.Add(rightPad);
        return Plate(
            grid,
            Colors.White,
            Windows.UI.Color.FromArgb(0xFF, 0x8C, 0x8C, 0x8C),
            pad: 0,
            strokeWidth: Math.Max(0.5, 0.7 * s));
    }

    // A plain paper card: a heavy rule, the signed label and the name, then the
    // date with the address on the same row.
    private static Border Monoline(string name, StampMeta meta, double s)
    {
        var ink = Windows.UI.Color.FromArgb(0xFF, 0x17, 0x17, 0x1C);
        var muted = Windows.UI.Color.FromArgb(0xFF, 0x5A, 0x5E, 0x66);

        // The stack has no spacing, so the gaps come only from the margins on the rule and on the
        // footer.
        var stack = new StackPanel { Spacing = 0, VerticalAlignment = VerticalAlignment.Stretch };
        stack.Children.Add(new Rectangle { Height = Math.Max(1.1, 1.5 * s), Fill = Brandkit.Brush(ink), Margin = new Thickness(0, 0, 0, 6 * s) });
        stack.Children.Add(Label(SignedWord(), 7.5 * s, muted, FontWeights.Bold, 1.2));
        stack.Children.Add(NameLine(name, 18 * s, ink));

        var footer = new Grid { Margin = new Thickness(0, 6 * s, 0, 0) };
        footer.ColumnDefinitions.Add(new ColumnDefinition());
        // The address column is sized to its text, and the date takes the rest of the row, where
        // it is trimmed first if space runs short.
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        footer.Children.Add(Tiny(StampAppearance.FriendlyDate(DateTime.Now), 8 * s, muted));
        var address = Tiny("stamp.example", Math.Max(8, 6.8 * s), Windows.UI.Color.FromArgb(0xFF, 0x78, 0x78, 0x7C));
        Grid.SetColumn(address, 1);
        footer.Children.Add(address);
        stack.Children.Add(footer);

        return Sheet(new Border { Child = stack, Padding = new Thickness(7 * s, 6 * s, 7 * s, 6 * s) }, Colors.White);
    }

    private static Border Notary(string name, StampMeta meta, double s)
    {
        var ink = Windows.UI.Color.FromArgb(0xFF, 0x1C, 0x29, 0x3D);
        // The outer ring's thickness has a floor of 1.6. The ring's margin of ringStroke/2 keeps its stroke
        // within the 50*s box.
        var ringStroke = Math.Max(1.6, 3 * s);

        // A notary embosser: concentric rings and a check — the mark with no text
        // in it, so what follows it reads as the certificate.
        var ring = new Grid { Width = 50 * s, Height = 50 * s, VerticalAlignment = VerticalAlignment.Center };
        ring.Children.Add(new Ellipse { Stroke = Brandkit.Brush(ink), StrokeThickness = ringStroke, Margin = new Thickness(ringStroke / 2) });
        ring.Children.Add(new Ellipse { Stroke = Brandkit.Brush(ink), StrokeThickness = Math.Max(0.7, 1 * s), Margin = new Thickness(5 * s) });
        ring.Children.Add(new TextBlock { Text = "✓", FontSize = 18 * s, FontWeight = FontWeights.Bold, Foreground = Brandkit.Brush(ink), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });

        var block = new StackPanel { Spacing = 2 * s, VerticalAlignment = VerticalAlignment.Center };
        block.Children.Add(Label(SignedWord(), 7.2 * s, ink, FontWeights.Bold, 1.3));
        block.Children.Add(NameLine(name, 15 * s, Windows.UI.Color.FromArgb(0xFF, 0x0F, 0x14, 0x1F), serif: true));
        block.Children.Add(new Rectangle { Height = Math.Max(0.4, 0.6 * s), Fill = Brandkit.Brush(ink) });
        block.Children.Add(Tiny(StampAppearance.FriendlyDate(DateTime.Now), 7.8 * s, Windows.UI.Color.FromArgb(0xFF, 0x37, 0x42, 0x50)));
        block.Children.Add(Footer("stamp.example", meta, Windows.UI.Color.FromArgb(0xFF, 0x50, 0x5A, 0x69), Windows.UI.Color.FromArgb(0xFF, 0x46, 0x50, 0x5F), Math.Max(7.2, 6.6 * s)));

        var row = new Grid { ColumnSpacing = 12 * s };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.Children.Add(ring);
        Grid.SetColumn(block, 1);
        row.Children.Add(block);
        // The inner rule is inset 4*s from the outer one. At s = 1 the outer stroke is 1.3 and the
        // inner stroke is about 0.49, using 0.38 of the outer stroke with a floor of 0.3.
        return Plate(row, Windows.UI.Color.FromArgb(0xFF, 0xFB, 0xFA, 0xF7), ink, new Thickness(10 * s, 7 * s, 10 * s, 7 * s), Math.Max(0.8, 1.3 * s), inner: 4 * s);
    }

    private static Border Executive(string name, StampMeta meta, double s)
    {
        // A steel rail down the left — the corporate block's own stripe.
        var rail = new Rectangle
        {
            Width = Math.Max(2.2, 4 * s),
            RadiusX = 2,
            RadiusY = 2,
            Fill = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(0, 1), GradientStops = { new GradientStop { Color = Windows.UI.Color.FromArgb(0xFF, 0x5C, 0xAD, 0xFF), Offset = 0 }, new GradientStop { Color = Windows.UI.Color.FromArgb(0xFF, 0x21, 0x57, 0x99), Offset = 1 } } },
        };

        var block = new StackPanel { Spacing = 2 * s, VerticalAlignment = VerticalAlignment.Center };
        block.Children.Add(Label(SignedWord(), 7.2 * s, Windows.UI.Color.FromArgb(0xFF, 0xA0, 0xCD, 0xFA), FontWeights.Bold, 1.2));
        block.Children.Add(NameLine(name, 16.5 * s, Colors.White));
        block.Children.Add(Tiny(StampAppearance.FriendlyDate(DateTime.Now), 7.8 * s, Windows.UI.Color.FromArgb(0xFF, 0xB0, 0xBE, 0xD2)));
        block.Children.Add(Footer("WelveLio  ·  stamp.example", meta, Windows.UI.Color.FromArgb(0xFF, 0x8C, 0xAF, 0xD2), Windows.UI.Color.FromArgb(0xFF, 0xA0, 0xAE, 0xC0), 6.8 * s));

        // A horizontal StackPanel measures the text block at whatever width it asks for. Inside
        // the pinned chip, a long name is clipped by the chip's fixed size rather than being
        // trimmed here.
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 11 * s, VerticalAlignment = VerticalAlignment.Center };
        row.Children.Add(rail);
        row.Children.Add(block);
        return new Border
        {
            Child = row,
            Padding = new Thickness(12 * s, 10 * s, 12 * s, 10 * s),
            Background = Brandkit.Brush(Windows.UI.Color.FromArgb(0xFF, 0x14, 0x1B, 0x26)),
            CornerRadius = new CornerRadius(8 * s),
        };
    }

    private static Border Autograph(string name, StampMeta meta, double s)
    {
        // The script name fills the top line with the address beside it; a rule
        // and a single meta line run underneath.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var script = NameLine(name, 22 * s, Windows.UI.Color.FromArgb(0xFF, 0x1A, 0x21, 0x47), serif: true, italic: true);
        // Shrink a long name down the line instead of wrapping or clipping: an
        // autograph runs along one baseline.
        var scriptFit = new Viewbox
        {
            Stretch = Stretch.Uniform,
            StretchDirection = StretchDirection.DownOnly,
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = script,
        };
        grid.Children.Add(scriptFit);
        // The address sits at the foot of the name line.
        var footnote = Tiny("stamp.example", Math.Max(8, 7 * s), Windows.UI.Color.FromArgb(0xFF, 0x5A, 0x64, 0x76));
        footnote.FontWeight = FontWeights.SemiBold;
        // Bottom alignment keeps the address on the name line's lower edge whatever size the
        // Viewbox gives the name.
        footnote.VerticalAlignment = VerticalAlignment.Bottom;
        footnote.Margin = new Thickness(6 * s, 0, 0, 2 * s);
        Grid.SetColumn(footnote, 1);
        grid.Children.Add(footnote);
        var stack = new StackPanel { Spacing = 0, VerticalAlignment = VerticalAlignment.Center };
        stack.Children.Add(grid);
        stack.Children.Add(new Rectangle { Height = Math.Max(0.6, 0.9 * s), Fill = new SolidColorBrush(Windows.UI.Color.FromArgb(0xFF, 0x33, 0x3B, 0x4D)), Margin = new Thickness(0, 3 * s, 0, 4 * s) });
        // Empty parts are dropped before the join, so a missing meta line leaves no trailing
        // separator.
        var metaText = string.Join("  ·  ", new[] { L10n.Get("stamp_signed"), StampAppearance.FriendlyDate(DateTime.Now), meta.Line }.Where(x => !string.IsNullOrEmpty(x)));
        stack.Children.Add(Tiny(metaText, 8 * s, Windows.UI.Color.FromArgb(0xFF, 0x46, 0x4C, 0x5A)));
        return Sheet(new Border { Child = stack, Padding = new Thickness(8 * s, 6 * s, 8 * s, 6 * s) }, Colors.White);
    }

    // The invisible signature made visible: a dashed outline with an icon, a
    // title and a subtitle. Nothing of it is drawn on the page.
    private static Border Invisible(double s)
    {
        var ink = Brandkit.Ink;
        // The alpha is higher on a dark background so the outline and wash stay visible, at 160
        // and 28 against 120 and 14 on a light one.
        var accent = Brandkit.Wash(ink, (byte)(Brandkit.IsDark ? 160 : 120));
        var fill = Brandkit.Wash(ink, (byte)(Brandkit.IsDark ? 28 : 14));

        var caption = new StackPanel { Spacing = 5 * s, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        caption.Children.Add(Glyphs.Icon("\uED1A", 18 * s, Brandkit.Brush(ink)));
        caption.Children.Add(new TextBlock
        {
            Text = L10n.Get("theme_invisible_title"),
            FontSize = Math.Max(11, 10 * s),
            FontWeight = FontWeights.SemiBold,
            Foreground = Brandkit.Brush(ink),
            HorizontalAlignment = HorizontalAlignment.Center,
        });
        caption.Children.Add(new TextBlock
        {
            Text = L10n.Get("theme_invisible_subtitle"),
            FontSize = Math.Max(9, 8.5 * s),
            Foreground = Brandkit.Brush(ink),
            Opacity = 0.78d,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            MaxLines = 2,
        });

        var outline = new Rectangle
        {
            Fill = new SolidColorBrush(fill),
            Stroke = new SolidColorBrush(accent),
            StrokeThickness = Math.Max(1.1, 1.2 * s),
            StrokeDashArray = [4.5 * s, 3.2 * s],
            RadiusX = 7 * s,
            RadiusY = 7 * s,
        };
        var grid = new Grid { Padding = new Thickness(8 * s) };
        grid.Children.Add(outline);
        grid.Children.Add(caption);
        // A transparent brush, unlike no background, still takes hit tests across the whole chip.
        return new Border { Child = grid, Background = Brandkit.Brush(Colors.Transparent) };
    }

    private static Border Sheet(UIElement child, Windows.UI.Color fill) => new()
    {
        Child = child,
        Background = Brandkit.Brush(fill),
        BorderBrush = Brandkit.Brush(PaperEdge),
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(2),
    };

    private static Border Plate(UIElement child, Windows.UI.Color fill, Windows.UI.Color stroke, double pad, double strokeWidth, double inner = 0)
        => Plate(child, fill, stroke, new Thickness(pad), strokeWidth, inner);

    private static Border Plate(UIElement child, Windows.UI.Color fill, Windows.UI.Color stroke, Thickness pad, double strokeWidth, double inner = 0)
    {
        // A double rule — the outer border is the plate; an optional inner one
        // sits inset from it.
        var content = new Border { Child = child, Padding = pad };
        UIElement root = content;
        // With inner at 0 there is no overlay grid, and the content is the plate's only child.
        if (inner > 0)
        {
            var grid = new Grid();
            grid.Children.Add(content);
            grid.Children.Add(new Border
            {
                BorderBrush = Brandkit.Brush(stroke),
                BorderThickness = new Thickness(Math.Max(0.3, strokeWidth * 0.38)),
                Margin = new Thickness(inner),
                IsHitTestVisible = false,
            });
            root = grid;
        }

        var plate = new Border
        {
            Background = Brandkit.Brush(fill),
            BorderBrush = Brandkit.Brush(stroke),
            BorderThickness = new Thickness(strokeWidth),
            Child = root,
        };
        return plate;
    }

    private static TextBlock Label(string text, double size, Windows.UI.Color color, FontWeight weight, double tracking)
        => new()
        {
            Text = text,
            FontSize = size,
            FontWeight = weight,
            CharacterSpacing = (int)(tracking * 100),
            Foreground = Brandkit.Brush(color),
        };

    private static TextBlock NameLine(string name, double size, Windows.UI.Color color, bool serif = false, bool italic = false, int maxLines = 1)
        => new()
        {
            Text = name,
            FontSize = size,
            FontWeight = FontWeights.Bold,
            FontStyle = italic ? FontStyle.Italic : FontStyle.Normal,
            FontFamily = new FontFamily(serif ? "Cambria" : "Segoe UI"),
            Foreground = Brandkit.Brush(color),
            TextWrapping = maxLines > 1 ? TextWrapping.Wrap : TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis, // noqa: Wpf0007
            MaxLines = maxLines,
        };

    private static TextBlock Tiny(string text, double size, Windows.UI.Color color) => new()
    {
        Text = text,
        FontSize = size,
        Foreground = Brandkit.Brush(color),
        TextTrimming = TextTrimming.CharacterEllipsis, // noqa: Wpf0007
        MaxLines = 1,
    };

    private static TextBlock Wrap(string text, double size, Windows.UI.Color color, int lines) => new()
    {
        Text = text,
        FontSize = size,
        Foreground = Brandkit.Brush(color),
        TextWrapping = TextWrapping.Wrap,
        TextTrimming = TextTrimming.None, // noqa: Wpf0007
        MaxLines = lines,
    };

    private static Grid Footer(string brand, StampMeta meta, Windows.UI.Color brandColor, Windows.UI.Color metaColor, double size)
    {
        var grid = new Grid { ColumnSpacing = 8 };
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // With no meta line the first column stays empty, and the brand still sits at the right
        // edge in the auto-sized column.
        if (!string.IsNullOrEmpty(meta.Line))
        {
            grid.Children.Add(Tiny(meta.Line, size, metaColor));
        }
        // The brand text never drops below 7.2, even when size is smaller.
        var foot = Tiny(brand, Math.Max(7.2, size), brandColor);
        foot.FontWeight = FontWeights.SemiBold;
        Grid.SetColumn(foot, 1);
        grid.Children.Add(foot);
        return grid;
    }

    /// <summary>
    /// The signed label is uppercased with invariant rules, so the result does not depend on the
    /// current culture.
    /// </summary>
    private static string SignedWord() => L10n.Get("stamp_signed").ToUpperInvariant();

    // A hyphenated name fits no wrap: the measure breaks only at spaces, so the
    // name would stick out the chip's right edge. A zero-width space after the
    // hyphen gives the line a break point and adds nothing visible.
    private static string SoftBreak(string name) => name.Replace("-", "-\u200B", StringComparison.Ordinal);

    // Hyphenated names are laid out as two physical lines (up to and including
    // the first hyphen, then the rest), never split by the wrapper.
    private static string TwoLineName(string name)
    {
        var i = name.IndexOf('-');
        // This runs on text that has already been through SoftBreak, so the zero-width space after
        // the hyphen is trimmed from the start of the second line. A hyphen in the first or last
        // position leaves the name on one line. "Anne-Marie" becomes "Anne-" and "Marie".
        return i > 0 && i < name.Length - 1 ? name[..(i + 1)] + "\n" + name[(i + 1)..].TrimStart('\u200B') : name;
    }

    private static readonly Windows.UI.Color PaperEdge = Windows.UI.Color.FromArgb(0xFF, 0xA8, 0x9C, 0x8C);
    private static readonly Windows.UI.Color Pink = Windows.UI.Color.FromArgb(0xFF, 0xFF, 0xD9, 0xD9);
}
