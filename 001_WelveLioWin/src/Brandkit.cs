using Windows.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;

namespace WelveLio.Win;

/// <summary>
/// Brandkit for Windows: canonical hex tokens for the brand palette,
/// with light and dark variants of the themed tokens.
/// </summary>
internal static class Brandkit
{
    // Brand constants (theme-independent)
    public static readonly Color Crimson = Hex(0xAB2333);        // the ONE accent
    public static readonly Color CrimsonDeep = Hex(0x6B121C);    // maroon
    public static readonly Color CrimsonLift = Hex(0xCC3845);    // dark-mode crimson
    public static readonly Color Gold = Hex(0xB88F42);           // certificate seal
    public static readonly Color GoldLift = Hex(0xE0BD70);
    public static readonly Color AccentFillLift = Hex(0x1B6FB5); // dark-mode kit ink action fill
    public static readonly Color SealInk = Hex(0x171414);        // seal lockup geometry (theme-agnostic)
    public static readonly Color SealIvory = Hex(0xFEF9F1);      // symbol on crimson
    public static readonly Color SealPaper = Microsoft.UI.Colors.White; // stampFace paper (fixed white)
    public static readonly Color SealGoldInk = Hex(0x8A651F);    // gold label on paper

    /// <summary>True while painted for the dark theme.</summary>
    public static bool IsDark { get; private set; }

    /// <summary>Raised after IsDark flips.</summary>
    public static event Action? Changed;

    /// <summary>Adopt the app-level RequestedTheme — never the OS theme.</summary>
    public static void Sync(ElementTheme theme)
    {
        // Only Dark counts as dark. Light and Default both paint the light palette.
        var dark = theme == ElementTheme.Dark;
        // Returning early keeps Changed from firing when the same theme is synced again.
        if (dark == IsDark) return;
        IsDark = dark;
        // This is raised after IsDark is set, so handlers that re-read the themed tokens get the
        // new palette.
        Changed?.Invoke();
    }

    // --- themed tokens (resolved on each access) ---

    public static Color Ink => IsDark ? Hex(0xF6F0E8) : SealInk;       // ivory in dark
    /// <summary>
    /// Themed values are worked out on every read. A stored Color or brush keeps the old theme
    /// until it is rebuilt on Changed.
    /// </summary>
    public static Color Ivory => IsDark ? Hex(0x585148) : SealIvory;
    public static Color Paper => IsDark ? Hex(0x4A433C) : SealPaper;   // dark-mode surface
    /// <summary>
    /// Alpha 200 of 255 leaves the light window about 78% opaque. The dark one, at 248, is nearly
    /// solid.
    /// </summary>
    public static Color Window => IsDark ? Color.FromArgb(248, 0x3E, 0x39, 0x34) : Color.FromArgb(200, 0xF7, 0xF4, 0xF0);
    public static Color Sidebar => IsDark ? Color.FromArgb(242, 0x34, 0x30, 0x2C) : Color.FromArgb(190, 0xF3, 0xEE, 0xE8);
    public static Color Hairline => IsDark ? Color.FromArgb(72, 0xF6, 0xF0, 0xE8) : Color.FromArgb(30, 0, 0, 0);

    public static Color Accent => IsDark ? Hex(0x8EC4E6) : Hex(0x0F4C81);     // interactive primary (--primary): iris ink / sky
    public static Color AccentFill => IsDark ? Hex(0x2A7FC4) : Hex(0x0F4C81); // ACTION fill, white-labelled
    /// <summary>
    /// This uses the same RGB as Accent in each theme, only faded: 0x8EC4E6 is 142,196,230 and
    /// 0x0F4C81 is 15,76,129.
    /// </summary>
    public static Color AccentWash => IsDark ? Color.FromArgb(64, 142, 196, 230) : Color.FromArgb(28, 15, 76, 129);
    public static Color GoldInk => IsDark ? GoldLift : SealGoldInk;           // gold label on paper
    public static Color Success => IsDark ? Hex(0x5FDB90) : Hex(0x1B7A48);
    public static Color Warning => IsDark ? Hex(0xE8B04A) : Hex(0xA8660D);
    public static Color Danger => IsDark ? Hex(0xF07A74) : Hex(0xC4302B);     // error surface
    public static Color DangerInk => IsDark ? Hex(0xFFB8B2) : Hex(0xC4302B);  // inline error/destructive
    public static Color HeartInk => IsDark ? Hex(0xF0A0A6) : Crimson;         // heart = crimson in light

    // brush helper — mints a fresh SolidColorBrush.
    public static SolidColorBrush Brush(Color color) => new(color);

    /// <summary>
    /// Alpha is always 255 and bits above the low 24 are dropped. For example, 0xAB2333 gives R
    /// 171, G 35, B 51.
    /// </summary>
    public static Color Hex(uint value) => Color.FromArgb(255,
        (byte)(value >> 16 & 255), (byte)(value >> 8 & 255), (byte)(value & 255));

    /// <summary>Color with its own alpha.</summary>
    public static Color Wash(Color color, byte alpha) => Color.FromArgb(alpha, color.R, color.G, color.B);
}
