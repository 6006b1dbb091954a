/*
 * Maps an exception or raw error message to a localized UI message by lowercasing it and searching
 * for the substrings listed in Table, returning the text for the first row that matches. An
 * unmatched message comes back trimmed and unchanged, except under a Romanian UI culture, where an
 * English-looking message is shown as a generic signing-failure line followed by the original text
 * as details.
 */
namespace WelveLio;

/// <summary>Turns raw error text into something worth showing in the UI.</summary>
public static class HumanError
{
    public static string Text(Exception ex) => Text(ex.Message);

    public static string Text(string? raw)
    {
        // A null message becomes "" and matches no row.
        var original = (raw ?? "").Trim();
        var message = original.ToLowerInvariant();
        // NOTE order matters; the first match wins.
        foreach (var (needles, key) in Table)
            if (needles.Any(message.Contains)) return L10n.Get(key);
        // Without a Romanian UI language, or when the text does not read as English, the original
        // is shown as it is.
        if (!LooksLikeEnglish(original) || L10n.Culture.TwoLetterISOLanguageName != "ro") return original;
        return L10n.Get("error_human_signFailed") + "\n" + string.Format(L10n.Get("error_human_details"), original);
    }

    private static bool LooksLikeEnglish(string text)
    {
        // Any Romanian diacritic marks the text as not English.
        if (text.IndexOfAny("ăâîșțĂÂÎȘȚ".ToCharArray()) >= 0) return false;
        var words = new[] { " the ", " could ", " not ", " is ", " was ", " has ", " no ", " with " };
        // The padding lets a word at either end match, so "Not found" becomes " not found " and
        // contains " not ".
        var lower = " " + text.ToLowerInvariant() + " ";
        return words.Any(lower.Contains);
    }

    /// <summary>
    /// Needles are lowercase because the message is lowercased. Earlier rows win: "PDF is
    /// encrypted; xref missing" gives pdfEncrypted, and the broad "sw " and "select " needles sit
    /// last.
    /// </summary>
    static readonly (string[] Needles, string Key)[] Table =
    {
        (new[] { "released no identity files" }, "error_human_cardNoFiles"),
        (new[] { "is 6 digits" }, "error_human_ceiSignPin"),
        (new[] { "did not accept the 4-digit pin", "rejected the pin" }, "error_pinWrong"),
        (new[] { "another process is holding", "sharing violation" }, "error_human_cardBusy"),
        (new[] { "would not sign", "rejected the signing key",
                 "does not match its certificate", "signature does not match the certificate" }, "error_human_cardRefused"),
        (new[] { "encrypted" }, "error_human_pdfEncrypted"),
        (new[] { "missing object", "catalog is missing", "xref", "trailer", "unexpected end of pdf",
                 "expected a pdf", "could not locate", "stream object", "not a dictionary",
                 "appearance extra", "the pdf could not be read", "signing stopped before the document" }, "error_human_pdfDamaged"),
        (new[] { "not valid x.509", "certificate unreadable", "certificate could not be decoded" }, "error_human_certUnreadable"),
        (new[] { "sw ", "select " }, "error_human_cardWrong"),
    };
}
