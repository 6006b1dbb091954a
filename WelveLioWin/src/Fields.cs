/*
 * Static factories that build WinUI inputs, text blocks and buttons with shared sizes, corner
 * radii, padding and Brandkit brushes, so views only pick a variant and supply the label. Each
 * call returns a new control and reads Brandkit values at that moment. Several variants derive
 * from others: Button and Danger start from Quiet and adjust it, and Code starts from Text and
 * adds a digit filter. Back, TextAction and Link set a transparent background and then pass
 * through StripChrome, which overrides the button's own theme resources. Each ContentDialog has to
 * be handed to Theme, because dialogs do not follow the window's theme.
 */
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace WelveLio.Win;

/// <summary>
/// Branded building blocks. One place decides what a TextBox, Button or Dialog looks
/// like here, so no view re-specifies a border, padding, radius or brush for itself.
/// </summary>
internal static class Fields
{
    // ---- Inputs
    public static TextBox Text(string header, string? placeholder = null, string? value = null)
    {
        // The Ivory fill and Hairline border are the resting look; a null placeholder or value
        // becomes an empty string rather than null.
        var box = new TextBox
        {
            Header = header,
            PlaceholderText = placeholder ?? "",
            Text = value ?? "",
            MinHeight = 44,
            CornerRadius = new(12),
            BorderThickness = new(1),
            Padding = new(14, 10, 14, 10),
            Background = Brandkit.Brush(Brandkit.Ivory),
            BorderBrush = Brandkit.Brush(Brandkit.Hairline),
        };
        // Focus turns the border to Accent, and losing focus restores Hairline. The brush is
        // requested each time the event fires rather than stored, and the handlers capture this
        // box only.
        box.GotFocus += (_, _) => box.BorderBrush = Brandkit.Brush(Brandkit.Accent);
        box.LostFocus += (_, _) => box.BorderBrush = Brandkit.Brush(Brandkit.Hairline);
        return box;
    }

    public static PasswordBox Secret(string header, string? placeholder = null)
    {
        // Same frame as Text, but without a starting-value parameter, so a secret always starts
        // empty.
        var box = new PasswordBox
        {
            Header = header,
            PlaceholderText = placeholder ?? "",
            MinHeight = 44,
            CornerRadius = new(12),
            BorderThickness = new(1),
            Padding = new(14, 10, 14, 10),
            Background = Brandkit.Brush(Brandkit.Ivory),
            BorderBrush = Brandkit.Brush(Brandkit.Hairline),
        };
        // The same focus border swap as Text, so secret and plain fields look alike while editing.
        box.GotFocus += (_, _) => box.BorderBrush = Brandkit.Brush(Brandkit.Accent);
        box.LostFocus += (_, _) => box.BorderBrush = Brandkit.Brush(Brandkit.Hairline);
        return box;
    }

    // ---- Text
    /// <summary>A page's title with the line under it.</summary>
    public static StackPanel PageHeading(string title, string subtitle) => new()
    {
        Spacing = 4,
        Margin = new(0, 0, 0, 10),
        Children =
        {
            new TextBlock { Text = title, FontSize = 26, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Foreground = Brandkit.Brush(Brandkit.Ink) },
            new TextBlock { Text = subtitle, FontSize = 14, Opacity = 0.72, TextWrapping = TextWrapping.Wrap, Foreground = Brandkit.Brush(Brandkit.Ink) },
        },
    };

    /// <summary>A quiet paragraph: hints and explanations.</summary>
    public static TextBlock Note(string text) => new()
    {
        Text = text, FontSize = 13, Opacity = 0.65, TextWrapping = TextWrapping.Wrap,
        Margin = new(0, 0, 0, 12), Foreground = Brandkit.Brush(Brandkit.Ink),
    };

    /// <summary>A small label above a control.</summary>
    public static TextBlock Caption(string text) => new()
    {
        Text = text, FontSize = 12, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, Opacity = 0.7,
        Foreground = Brandkit.Brush(Brandkit.Ink),
    };

    // ---- Buttons
    public static Button Primary(string label) => new()
    {
        Content = label,
        HorizontalAlignment = HorizontalAlignment.Stretch,
        MinHeight = 44,
        Padding = new(18, 10, 18, 10),
        CornerRadius = new(22),
        Background = Brandkit.Brush(Brandkit.AccentFill),
        Foreground = Brandkit.Brush(Microsoft.UI.Colors.White),
        FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
    };

    /// <summary>
    /// This is the base for Button and Danger. It stretches to the container's width and leaves
    /// Padding at the control default.
    /// </summary>
    public static Button Quiet(string label) => new()
    {
        Content = label,
        HorizontalAlignment = HorizontalAlignment.Stretch,
        MinHeight = 40,
        CornerRadius = new(12),
        Background = Brandkit.Brush(Brandkit.Ivory),
        BorderBrush = Brandkit.Brush(Brandkit.Hairline),
        BorderThickness = new(1),
    };

    /// <summary>Quiet, sized to its label: the page-level commands that sit side by side.</summary>
    public static Button Button(string label)
    {
        // The view gets Quiet's fill, border and radius, then alignment and padding are overridden
        // so the button sizes to its label instead of stretching.
        var button = Quiet(label);
        button.HorizontalAlignment = HorizontalAlignment.Left;
        button.Padding = new(16, 8, 16, 8);
        return button;
    }

    public static Button Danger(string label)
    {
        // Only the text colour and weight change, so a Danger button still stretches full width
        // like Quiet.
        var button = Quiet(label);
        button.Foreground = Brandkit.Brush(Brandkit.DangerInk);
        button.FontWeight = Microsoft.UI.Text.FontWeights.SemiBold;
        return button;
    }

    // A trailing per-row action: a small command with a hairline border, not a chip.
    // The fill and the text stay system-chrome like the other quiet buttons.
    public static Button Compact(string label) => new()
    {
        Content = label,
        HorizontalAlignment = HorizontalAlignment.Center,
        MinHeight = 32,
        MinWidth = 0,
        Padding = new(14, 6, 14, 6),
        CornerRadius = new(8),
        FontSize = 12,
        Background = Brandkit.Brush(Brandkit.Ivory),
        BorderBrush = Brandkit.Brush(Brandkit.Hairline),
        BorderThickness = new(1),
        Foreground = Brandkit.Brush(Brandkit.Ink),
    };

    public static Button Back(string label)
    {
        // The content is a horizontal row with an icon and a label, both in Accent, so the whole
        // row reads as one link-like command.
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        row.Children.Add(Glyphs.Icon("\uE72B", 14, Brandkit.Brush(Brandkit.Accent)));
        row.Children.Add(new TextBlock
        {
            Text = label,
            FontSize = 14,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Foreground = Brandkit.Brush(Brandkit.Accent),
            VerticalAlignment = VerticalAlignment.Center,
        });

        // The asymmetric padding (2 left, 10 right) keeps the icon near the left edge. Background
        // alone still leaves hover chrome, which StripChrome handles below.
        var button = new Button
        {
            Content = row,
            Background = Brandkit.Brush(Microsoft.UI.Colors.Transparent),
            Padding = new(2, 6, 10, 6),
            HorizontalAlignment = HorizontalAlignment.Left,
            BorderThickness = new(0),
        };
        // After this call, hovering or pressing shows the AccentWash fill, and the border stays
        // transparent in every state.
        StripChrome(button);
        return button;
    }

    public static Button TextAction(string label)
    {
        // This differs from Link by its semibold weight and its 10-unit side padding, so it reads
        // as a tappable command rather than inline text.
        var button = new Button
        {
            Content = label,
            Background = Brandkit.Brush(Microsoft.UI.Colors.Transparent),
            Foreground = Brandkit.Brush(Brandkit.Accent),
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Padding = new(10, 6, 10, 6),
            HorizontalAlignment = HorizontalAlignment.Left,
            BorderThickness = new(0),
        };
        StripChrome(button);
        return button;
    }

    public static Button Link(string label)
    {
        // Zero horizontal padding and left-aligned content line the label up with the text edge
        // around it.
        var button = new Button
        {
            Content = label,
            Background = Brandkit.Brush(Microsoft.UI.Colors.Transparent),
            Foreground = Brandkit.Brush(Brandkit.Accent),
            Padding = new(0, 8, 0, 8),
            HorizontalAlignment = HorizontalAlignment.Left,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            BorderThickness = new(0),
        };
        StripChrome(button);
        return button;
    }

    // A verification code: digits only, big, monospaced, capped at six.
    public static TextBox Code(string header)
    {
        // MaxLength stops typing past six characters. The TextChanged filter below also catches
        // pasted or non-digit input that MaxLength alone would accept.
        var box = Text(header, "000000");
        box.MaxLength = 6;
        box.MinHeight = 56;
        box.FontSize = 22;
        box.FontFamily = new("Cascadia Mono");
        box.TextAlignment = TextAlignment.Center;
        box.IsSpellCheckEnabled = false;
        box.IsTextPredictionEnabled = false;
        box.TextChanged += (_, _) =>
        {
            // This keeps only the first six digits in order. For example, a paste of "12a3 45678"
            // gives "123456".
            var digits = new string((box.Text ?? "").Where(char.IsDigit).Take(6).ToArray());
            // Writing Text raises TextChanged again. On that pass the text already equals its
            // digits, so nothing is written and the loop ends after one extra call.
            if (box.Text != digits)
            {
                box.Text = digits;
                // The caret is placed after the last kept digit, so typing continues at the end of
                // the replaced text.
                box.SelectionStart = digits.Length;
            }
        };
        return box;
    }

    // A ContentDialog does not inherit the window theme, so each dialog is given
    // the app's light or dark theme explicitly.
    public static void Theme(ContentDialog dialog) =>
        dialog.RequestedTheme = Brandkit.IsDark ? ElementTheme.Dark : ElementTheme.Light;

    // WinUI's buttons keep their own default chrome no matter what Background
    // is set to, so override it through the control's own resource keys directly.
    public static void StripChrome(Button button)
    {
        // Every value is written into this button's own Resources, so the overrides apply only to
        // this button and not to any other in the view.
        var transparent = Brandkit.Brush(Microsoft.UI.Colors.Transparent);
        var hover = Brandkit.Brush(Brandkit.AccentWash);
        button.BorderThickness = new Microsoft.UI.Xaml.Thickness(0);
        // These keys are the ones the button's template looks up per visual state. Rest and
        // disabled are transparent, and pointer-over and pressed share the AccentWash fill.
        button.Resources["ButtonBackground"] = transparent;
        button.Resources["ButtonBackgroundPointerOver"] = hover;
        button.Resources["ButtonBackgroundPressed"] = hover;
        button.Resources["ButtonBackgroundDisabled"] = transparent;
        // The border brush is transparent in all four states, which matches the zero thickness set
        // just above.
        button.Resources["ButtonBorderBrush"] = transparent;
        button.Resources["ButtonBorderBrushPointerOver"] = transparent;
        button.Resources["ButtonBorderBrushPressed"] = transparent;
        button.Resources["ButtonBorderBrushDisabled"] = transparent;
    }

    // ---- Pickers
    public static ComboBox Choice(string header) => new()
    {
        Header = header,
        HorizontalAlignment = HorizontalAlignment.Stretch,
        MinHeight = 44,
        CornerRadius = new(12),
        BorderThickness = new(1),
        Background = Brandkit.Brush(Brandkit.Ivory),
        BorderBrush = Brandkit.Brush(Brandkit.Hairline),
    };
}
