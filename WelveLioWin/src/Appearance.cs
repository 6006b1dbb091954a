using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI;
using Application = Microsoft.UI.Xaml.Application;

namespace WelveLio.Win;

/// <summary>
/// Brandkit: oxblood + champagne-gold on warm ivory / warm near-black.
/// Theme-dependent colors resolve against <see cref="IsDark"/>, and
/// <see cref="Changed"/> fires when the theme flips, so views re-paint in place.
/// </summary>
internal static class Brandkit
{
    /// <summary>
    /// These fixed colours do not follow the theme.
    /// </summary>
    public static readonly Color Crimson = Hex(0xAB2333);
    public static readonly Color CrimsonDeep = Hex(0x6B121C);
    public static readonly Color CrimsonLift = Hex(0xCC3845);
    public static readonly Color Gold = Hex(0xB88F42);
    public static readonly Color GoldLift = Hex(0xE0BD70);
    public static readonly Color AccentFillLift = Hex(0x1B6FB5);
    public static readonly Color SealInk = Hex(0x171414);
    public static readonly Color SealIvory = Hex(0xFEF9F1);
    public static readonly Color SealPaper = Colors.White;
    public static readonly Color SealGoldInk = Hex(0x8A651F);
    public static readonly Color GoldRim = Hex(0xD9B46A);

    public static bool IsDark { get; private set; }

    /// <summary>Fires once after the theme flips, so a live view can re-resolve its brushes.</summary>
    public static event System.Action? Changed;

    /// <summary>
    /// Follow the app's current theme. Call on the root's ThemeChanged and once after
    /// the window is created (so the merged dictionaries are already in place).
    /// </summary>
    public static void Sync(ElementTheme theme)
    {
        bool dark = theme == ElementTheme.Dark;
        // Returns early when nothing changed, so Changed fires only on a real flip. IsDark starts
        // false, so a first Sync with a light theme raises nothing. Only ElementTheme.Dark counts
        // as dark; Default is treated as light.
        if (dark == IsDark) return;
        IsDark = dark;
        Changed?.Invoke();
    }

    /// <summary>
    /// These are read fresh on every access, but brushes built from them keep the old colour. A
    /// view must rebuild them when Changed fires.
    /// </summary>
    public static Color Ink => IsDark ? Hex(0xF6F0E8) : SealInk;
    public static Color Ivory => IsDark ? Hex(0x585148) : SealIvory;
    public static Color Paper => IsDark ? Hex(0x4A433C) : SealPaper;
    /// <summary>
    /// These carry an alpha below 255, so whatever lies behind shows through partly.
    /// </summary>
    public static Color Window => IsDark ? Color.FromArgb(0xF8, 0x3E, 0x39, 0x34) : Color.FromArgb(0xC8, 0xF7, 0xF4, 0xF0);
    public static Color Sidebar => IsDark ? Color.FromArgb(0xF2, 0x34, 0x30, 0x2C) : Color.FromArgb(0xBE, 0xF3, 0xEE, 0xE8);
    public static Color Hairline => IsDark ? Color.FromArgb(0x48, 0xF6, 0xF0, 0xE8) : Color.FromArgb(0x1E, 0, 0, 0);
    /// <summary>The line round a framed block (the page preview), as light as the hairline.</summary>
    public static Color Rule => Hairline;
    public static Color Accent => IsDark ? Hex(0x8EC4E6) : Hex(0x0F4C81);     // interactive primary (--primary): iris ink / sky
    /// <summary>Filled-accent fill (e.g. the unread badge) — deepened in light mode so
    /// white content text sits ≥4.5:1 on top.</summary>
    public static Color AccentFill => IsDark ? Hex(0x2A7FC4) : Hex(0x0F4C81); // ACTION fill, white-labelled
    public static Color AccentFillDeep => IsDark ? Hex(0x8F1426) : Hex(0x7A1426);
    /// <summary>
    /// This uses the same RGB as Accent in each theme, only faded: 0x8EC4E6 is 142,196,230 and
    /// 0x0F4C81 is 15,76,129.
    /// </summary>
    public static Color AccentWash => IsDark ? Color.FromArgb(64, 142, 196, 230) : Color.FromArgb(28, 15, 76, 129);
    public static Color GoldInk => IsDark ? GoldLift : SealGoldInk;
    public static Color Success => IsDark ? Hex(0x5FDB90) : Hex(0x1B7A48);
    public static Color Warning => IsDark ? Hex(0xE8B04A) : Hex(0xA8660D);
    public static Color Danger => IsDark ? Hex(0xF07A74) : Hex(0xC4302B);
    /// <summary>Danger as <i>content</i> — lightened in dark mode so small text stays legible.</summary>
    public static Color DangerInk => IsDark ? Hex(0xFFB8B2) : Hex(0xC4302B);
    public static Color HeartInk => IsDark ? Hex(0xF0A0A6) : Crimson;

    /// <summary>
    /// Alpha is always 255, and any bits above the low 24 are dropped. For example, 0xAB2333 gives
    /// R=0xAB, G=0x23, B=0x33.
    /// </summary>
    public static Color Hex(uint value) => Color.FromArgb(255, (byte)(value >> 16), (byte)(value >> 8), (byte)value);

    /// <summary>
    /// Each call makes a new brush, so callers do not share one instance.
    /// </summary>
    public static SolidColorBrush Brush(Color color) => new(color);

    /// <summary>Primary-button fill: crimson → deep crimson, vertical.</summary>
    public static LinearGradientBrush AccentGradient()
    {
        // Captures AccentFill and AccentFillDeep at call time, so it must be called again after a
        // theme flip.
        var brush = new LinearGradientBrush
        {
            StartPoint = new Windows.Foundation.Point(0.5, 0.0),
            EndPoint = new Windows.Foundation.Point(0.5, 1.0),
        };
        brush.GradientStops.Add(new GradientStop { Color = AccentFill, Offset = 0 });
        brush.GradientStops.Add(new GradientStop { Color = AccentFillDeep, Offset = 1 });
        return brush;
    }

    /// <summary>
    /// Replaces the colour's alpha rather than scaling it.
    /// </summary>
    public static Color Wash(Color color, byte alpha) => Color.FromArgb(alpha, color.R, color.G, color.B);
}

/// <summary>
/// Segoe MDL2 Assets codepoints and small helpers that render them.
/// </summary>
internal static class Glyphs
{
    public const string Sign = "\uE70F";
    public const string Contract = "\uE7C3";
    public const string Verify = "\uE72E";
    public const string History = "\uE8A5";
    public const string Folder = "\uE8B7";
    public const string Heart = "\uEB51";
    public const string HeartFill = "\uEB52";
    public const string Pdf = "\uEA90";
    public const string Picture = "\uEB9F";
    public const string More = "\uE712";
    public const string Settings = "\uE713";
    public const string Contrast = "\uE793";
    public const string Place = "\uE8D1";
    public const string Auto = "\uE945";
    public const string Document = "\uE8A5";
    public const string Open = "\uE8F4";
    public const string Person = "\uE77B";
    public const string Mail = "\uE715";
    public const string Check = "\uE73E";
    public const string Card = "\uE8C7";
    public const string Stethoscope = "\uE95E";
    public const string Info = "\uE946";
    public const string Send = "\uE724";
    public const string Delete = "\uE74D";
    public const string Search = "\uE721";
    public const string Back = "\uE72B";
    public const string Warn = "\uE7BA";
    public const string ChromeMinimize = "\uE921";
    public const string ChromeMaximize = "\uE922";
    public const string ChromeRestore = "\uE923";
    public const string ChromeClose = "\uE8BB";

    /// <summary>Round state mark — did this document keep its signature?</summary>
    public static Border SignedMark(bool ok, double size = 22)
    {
        // Well gives a corner radius of 8 below size 48 and 16 at 48 or more. It shows the glyph
        // in a Viewbox half the well's size, so the glyph scales with the well.
        var well = Well(ok ? Check : Warn, ok ? Brandkit.Success : Brandkit.Warning, size);
        // Half the size turns the square well into a circle, overriding Well's radius. For
        // example, size 22 gives radius 11.
        well.CornerRadius = new CornerRadius(size / 2);
        return well;
    }

    /// <summary>
    /// The box is 2 wider and taller than the font size. The default foreground takes Ink at the
    /// time of the call.
    /// </summary>
    public static FontIcon Icon(string glyph, double size = 16, Brush? brush = null) => new()
    {
        Glyph = glyph,
        FontSize = size,
        Width = size + 2,
        Height = size + 2,
        FontFamily = new FontFamily("Segoe MDL2 Assets"),
        Foreground = brush ?? Brandkit.Brush(Brandkit.Ink),
        VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>A soft tinted well behind a glyph.</summary>
    public static Border Well(string glyph, Color tint, double size = 28) => new()
    {
        Width = size,
        Height = size,
        CornerRadius = new CornerRadius(size >= 48 ? 16 : 8),
        Background = Brandkit.Brush(tint),
        VerticalAlignment = VerticalAlignment.Center,
        Child = new Viewbox
        {
            Width = size * 0.5,
            Height = size * 0.5,
            Child = Icon(glyph, 14, Brandkit.Brush(Colors.White)),
        },
    };
}
