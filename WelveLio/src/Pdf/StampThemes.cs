namespace WelveLio.Pdf;

/// <summary>Damga temaları: varsayılan, görünür liste, yerelleştirme anahtarları ve ayrıştırma.</summary>
public static class StampThemes
{
    /// <summary>Varsayılan tema: Standart.</summary>
    public static StampTheme Default => StampTheme.Standard;

    /// <summary>
    /// Enum.GetValues orders members by underlying value, not by name.
    /// </summary>
    public static IReadOnlyList<StampTheme> All { get; } = System.Enum.GetValues<StampTheme>();

    /// <summary>Seçim listesinde gösterilen temalar; <c>Invisible</c> listede yer almaz.</summary>
    public static IReadOnlyList<StampTheme> Visible { get; } = All.Where(t => t != StampTheme.Invisible).ToArray();

    /// <summary>
    /// Keys follow the member name, so Standard gives "theme_standard_title". Renaming a member
    /// breaks its localization keys.
    /// </summary>
    public static string TitleKey(this StampTheme theme) => "theme_" + theme.ToString().ToLowerInvariant() + "_title";

    public static string SubtitleKey(this StampTheme theme) => "theme_" + theme.ToString().ToLowerInvariant() + "_subtitle";

    /// <summary>Arka planını kendi çizen temalar.</summary>
    public static bool DrawsOwnBackground(this StampTheme theme) => theme is StampTheme.Certificate or StampTheme.Notary or StampTheme.Executive;

    /// <summary>Pecete izi yalnızca Standart temada gömülür.</summary>
    public static bool EmbedsPecete(this StampTheme theme) => theme == StampTheme.Standard;

    /// <summary>Eşitleme için temanın küçük harfli adı.</summary>
    public static string SyncValue(this StampTheme theme) => theme.ToString().ToLowerInvariant();

    /// <summary>Boş ya da tanınmayan değer varsayılan temaya düşer; büyük/küçük harf gözetilmez.</summary>
    public static StampTheme Parse(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return Default;
        // This accepts SyncValue's lowercase output, so values round-trip. A renamed member no
        // longer matches and falls back to Default.
        return Enum.TryParse<StampTheme>(raw, ignoreCase: true, out var theme) ? theme : Default;
    }
}
