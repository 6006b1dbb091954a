using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace WelveLio.Win;

/// <summary>Segoe MDL2 glyphs used by the desktop app.</summary>
internal static class Glyphs
{
    /// <summary>
    /// These code points only render as icons in the Segoe MDL2 Assets font, which Icon sets.
    /// </summary>
    public const string Sign = "\uE70F", Verify = "\uE72E", History = "\uE8A5", Folder = "\uE8B7",
        Heart = "\uEB51", HeartFill = "\uEB52", Pdf = "\uEA90", Picture = "\uEB9F", More = "\uE712",
        Settings = "\uE713", Contrast = "\uE793", Place = "\uE8D1", Auto = "\uE945", Document = "\uE8A5",
        Open = "\uE8F4", Person = "\uE77B", Mail = "\uE715", Check = "\uE73E", Card = "\uE8C7",
        Stethoscope = "\uE95E", Info = "\uE946", Send = "\uE724", Delete = "\uE74D", Search = "\uE721",
        Back = "\uE72B", Warn = "\uE7BA", ChromeMinimize = "\uE921", ChromeMaximize = "\uE922",
        ChromeRestore = "\uE923", ChromeClose = "\uE8BB";

    /// Round check / warning mark on a tinted well.
    public static Border SignedMark(bool ok, double size = 22)
    {
        // A true ok gives a check on the Success tint. Anything else gives a warning on the
        // Warning tint.
        var mark = Well(ok ? Check : Warn, ok ? Brandkit.Success : Brandkit.Warning, size);
        // Overrides the corner radius that Well sets, so this must run after Well returns. Half
        // the size gives a full circle, e.g. size 22 gives radius 11.
        mark.CornerRadius = new CornerRadius(size / 2);
        return mark;
    }

    /// <summary>
    /// The box is 2 larger than the font size so the glyph is not clipped, e.g. 16 gives an 18x18
    /// box. With no brush given, the Ink colour is used.
    /// </summary>
    public static FontIcon Icon(string glyph, double size = 16, Brush? brush = null)
        => new() { Glyph = glyph, FontSize = size, Width = size + 2, Height = size + 2, FontFamily = new FontFamily("Segoe MDL2 Assets"), Foreground = brush ?? Brandkit.Brush(Brandkit.Ink), VerticalAlignment = VerticalAlignment.Center };

    /// Glyph-on-tinted-well treatment used across pages.
    public static Border Well(string glyph, Windows.UI.Color tint, double size = 28) =>
        new()
        {
            Width = size, Height = size, CornerRadius = new CornerRadius(size >= 48 ? 16 : 8),
            Background = Brandkit.Brush(tint), VerticalAlignment = VerticalAlignment.Center,
            Child = new Viewbox { Width = size * 0.5, Height = size * 0.5, Child = Icon(glyph, 14, Brandkit.Brush(Colors.White)) }
        };
}
