namespace WelveLio.Pdf;

/// <summary>
/// Catalogul de teme ale stampei PDF: cheile de traducere și opțiunile
/// fiecărei teme.
/// </summary>
public static class StampThemes
{
    /// <summary>Toate temele, în ordinea enum-ului.</summary>
    public static IReadOnlyList<StampTheme> All { get; } = Enum.GetValues<StampTheme>();

    /// <summary>Ce arată pickerul de stampe: toate temele, fără
    /// <see cref="StampTheme.Invisible"/>.</summary>
    public static IReadOnlyList<StampTheme> Visible { get; } =
        All.Where(t => t != StampTheme.Invisible).ToArray();

    /// <summary>Tema implicită.</summary>
    public static StampTheme Default => StampTheme.Standard;

    /// <summary>Cheia de traducere a titlului temei.</summary>
    public static string TitleKey(this StampTheme theme) =>
        $"theme_{theme.ToString().ToLowerInvariant()}_title";

    /// <summary>Cheia de traducere a subtitlului temei.</summary>
    public static string SubtitleKey(this StampTheme theme) =>
        $"theme_{theme.ToString().ToLowerInvariant()}_subtitle";

    /// <summary>Temele care își desenează singure fundalul.</summary>
    public static bool DrawsOwnBackground(this StampTheme theme) =>
        theme == StampTheme.Certificate ||
        theme == StampTheme.Sigillo ||
        theme == StampTheme.ChapterRule;

    /// <summary>Doar tema <see cref="StampTheme.Standard"/> poartă peceata.</summary>
    public static bool EmbedsPecete(this StampTheme theme) => theme == StampTheme.Standard;

    /// <summary>Forma canonică a temei (numele cu litere mici).</summary>
    public static string SyncValue(this StampTheme theme) =>
        theme.ToString().ToLowerInvariant();

    /// <summary>Parsează tema din forma canonică, fără a ține cont de
    /// majuscule. Valoare necunoscută sau lipsă → <see cref="Default"/>.</summary>
    public static StampTheme Parse(string? raw)
    {
        // Null, empty or whitespace-only input falls back to Standard without trying to parse.
        if (string.IsNullOrWhiteSpace(raw))
        {
            return Default;
        }
        // ignoreCase lets "Standard", "STANDARD" and SyncValue's lowercase form all parse to the
        // same theme.
        return Enum.TryParse<StampTheme>(raw, ignoreCase: true, out var theme)
            ? theme
            : Default;
    }
}

/// <summary>Metricile stampilei de semnătură.</summary>
public static class StampMetrics
{
    public const double Width = 320;
    public const double Height = 92;
    /// <summary>
    /// The aspect ratio is 320/92, about 3.478, and every sized stamp keeps it.
    /// </summary>
    public const double Aspect = Width / Height;
    public const double MinWidth = 150;
    public const double MaxWidth = 520;

    public static StampRect Sized(double x, double y, double width)
    {
        // Only the width is clamped to 150..520, and the height follows from it. Example: 600
        // becomes 520 with a height of about 149.5, and 100 becomes 150 with a height of about
        // 43.1.
        var stampWidth = Math.Clamp(width, MinWidth, MaxWidth);
        // x and y pass through unchanged, so the rectangle grows from that corner.
        return new StampRect(x, y, stampWidth, stampWidth / Aspect);
    }
}
