/*
 * L10n turns string keys into on-screen text and picks the UI language. Get asks the lookup given
 * to Bind first, then the built-in English table, and as a last resort returns the key itself with
 * underscores turned into dots, so it never throws for an unknown key. Format builds on Get: it
 * rewrites printf-style placeholders into .NET composite ones and formats them with the shared
 * Culture. The lookup and Culture are static state shared by every caller, so Bind should run
 * before strings are fetched; any text fetched earlier came from the fallback table.
 * ResolveUiLanguage narrows a preference and a system tag to "ro" or "en", and UiCultureName maps
 * that code to a culture name.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace WelveLio;

/// <summary>
/// UI language lookup. Platforms can supply resource tables through Bind; without them this
/// class falls back to its own English table.
/// </summary>
public static class L10n
{
    /// <summary>
    /// Stays null until Bind is called. While it is null, Get uses only the Fallback table. It is
    /// read and written with no locking.
    /// </summary>
    private static Func<string, string>? _lookup;

    /// <summary>
    /// A later call replaces the earlier lookup. Text that was already fetched is not refreshed,
    /// because the only effect here is a field assignment.
    /// </summary>
    public static void Bind(Func<string, string> lookup) => _lookup = lookup;

    /// <summary>
    /// Resolve an on-screen language from the user's preference and the system language.
    /// </summary>
    public static string ResolveUiLanguage(string? preference, string? systemTag = null)
    {
        // The preference is checked before the system tag. Any preference that starts with "ro" in
        // any case, such as "ro-RO" or "RO", gives "ro".
        if (IsRomanian(preference) || preference == "ro") return "ro";
        // An English preference such as "en-GB" stops the system tag from being checked, so an
        // English preference on a Romanian system stays English.
        if (IsEnglish(preference) || preference == "en") return "en";
        // This is reached only when the preference is null, empty, or neither language. For
        // example, preference "de-DE" with system tag "ro-RO" gives "ro".
        if (IsRomanian(systemTag)) return "ro";
        // Every other case gives English, including a null preference with a null system tag.
        return "en";
    }

    /// <summary>
    /// Only the exact string "ro" maps to "ro-RO". "RO", null and anything else give "en-US",
    /// because this match, unlike the tag checks, is case-sensitive.
    /// </summary>
    public static string UiCultureName(string code) => code == "ro" ? "ro-RO" : "en-US";

    /// <summary>
    /// An ordinal, case-insensitive prefix test, so any tag that begins with those two letters
    /// counts. Null or empty gives false.
    /// </summary>
    private static bool IsRomanian(string? tag)
        => !string.IsNullOrEmpty(tag)
           && tag.StartsWith("ro", System.StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Same prefix test as IsRomanian, for "en". Null or empty gives false.
    /// </summary>
    private static bool IsEnglish(string? tag)
        => !string.IsNullOrEmpty(tag)
           && tag.StartsWith("en", System.StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Resolves a key in three steps: the bound lookup, then the Fallback table, then the key
    /// itself.
    /// </summary>
    public static string Get(string key)
    {
        // With no lookup bound, the first step is skipped and the English table answers.
        if (_lookup is not null)
        {
            // The lookup may return null, empty or the key itself. The next check treats all three
            // as a miss.
            var v = _lookup(key);
            // A result equal to the key counts as a miss, just like an empty one, so the English
            // table still applies to that key.
            if (!string.IsNullOrEmpty(v) && v != key) return v;
        }
        // An unknown key such as "foo_bar_baz" comes back as "foo.bar.baz". A known key returns
        // its English text.
        return Fallback.TryGetValue(key, out var fb) ? fb : key.Replace('_', '.');
    }

    /// <summary>Culture used by <see cref="Format"/>.</summary>
    public static CultureInfo Culture { get; set; } = CultureInfo.GetCultureInfo("en-US");

    /// <summary>
    /// Format a localized template. Accepts <c>%@</c>, <c>%d</c> / <c>%1$d</c>,
    /// <c>%ld</c> and <c>%1$lld</c> placeholders, and .NET-style <c>{0}</c> ones.
    /// If formatting fails, the converted template is returned as it is.
    /// </summary>
    public static string Format(string key, params object[] args)
    {
        // The template comes from Get. An unknown key therefore yields its dotted form, which then
        // goes through the same conversion and formatting.
        var template = Get(key);

        // Counts unnumbered placeholders in order of appearance. Numbered ones do not advance it.
        // For example, "%@ and %2$d then %d" becomes "{0} and {1} then {1}": the %@ takes 0 and
        // moves next to 1, "%2$d" maps to 1, and the final %d takes next, which is still 1.
        var next = 0;
        // Matches an optional one-based position "N$" followed by @, lld, ld or d. Other
        // specifiers are left in the text unchanged, as are .NET-style {0} placeholders already in
        // the template.
        var dotnet = Regex.Replace(template,
            @"%(?:(\d+)\$)?(?:@|lld|ld|d)",
            m =>
            {
                // A numbered placeholder is one-based, so "%1$d" becomes index 0. "%0$d" becomes
                // -1, which gives "{-1}"; string.Format then throws, and the catch below handles
                // it.
                var index = m.Groups[1].Success
                    ? int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) - 1
                    : next++;
                // The output is a .NET composite placeholder. Its index refers to the position in
                // args.
                return "{" + index + "}";
            });

        // Culture decides how values are rendered: 1.5 prints as "1.5" under en-US and "1,5" under
        // ro-RO. A FormatException, for example an index past the end of args or a stray brace,
        // returns the converted template with its placeholders still visible instead of throwing.
        try { return string.Format(Culture, dotnet, args); }
        catch (FormatException) { return dotnet; }
    }

    // English is the default, an English UI stays in English.
    private static readonly Dictionary<string, string> Fallback = new()
    {
        ["error_noToken"] = "Connect a signing token or card first.",
        ["error_signatureCheckFailed"] = "The signature from the token or card is not valid, so the signed file was not kept. Try again.",
        ["pin_lastTry_title"] = "Last PIN attempt",
        ["pin_lastTry_message"] = "The token has one PIN attempt left. If this PIN is wrong, the token locks and only the PUK can unlock it, in the token's own app. Check the PIN before you continue.",
        ["pin_lastTry_confirm"] = "Use the last attempt",
        ["error_pinWrong"] = "That password is not correct.",
        ["error_pinWrong_count"] = "That password is not correct. {0} tries left.",
        ["error_pinBlocked"] = "The token's PIN is locked. Unlock the token with your PUK in the token's own app (SafeNet, certSIGN, DigiSign or Trans Sped), then try again.",
        ["error_openFailed"] = "WelveLio could not open that PDF.",
        ["error_cardNotRead"] = "The card was detected but its certificate could not be read.",
        ["error_human_cardNoFiles"] = "The card gave no identity data. Take it out, put it back in and try again.",
        ["error_human_ceiSignPin"] = "The identity card's signing PIN has 6 digits.",
        ["error_human_cardBusy"] = "Another program is using the card. Close it and try again.",
        ["error_human_cardRefused"] = "The card refused to sign with this certificate.",
        ["error_human_pdfEncrypted"] = "This PDF is encrypted, and encrypted PDFs cannot be signed. Save a copy without a password and sign that.",
        ["error_human_pdfDamaged"] = "This PDF is damaged and could not be signed.",
        ["error_human_certUnreadable"] = "The certificate could not be read.",
        ["error_human_cardWrong"] = "The card did not answer as a signing card should. Check that it is the right card.",
        ["error_human_signFailed"] = "Signing failed.",
        ["error_human_details"] = "Details: {0}",
        ["card_pin"] = "4-digit authentication PIN",
        ["about_developed"] = "Developed by {0}",
        ["diagnostics_included_version"] = "App version",
        ["token_insert"] = "Insert a signing token",
        ["token_none"] = "No token",
        ["token_cei_contact_name"] = "Romanian ID card",
        ["token_cei_contact_pending"] = "Reading the name from the card",
        ["token_cei_contact_ready"] = "MAI advanced signature",
        ["token_cei_sign_pin"] = "The signing PIN for a Romanian ID card is 6 digits, not the 4-digit PIN used to read your data.",
        ["verify_check_coverage_prior"] = "Covered the document when it was signed",
        ["verify_ltv_added"] = "Validation data (LTV) was added after signing.",
        ["update_title"] = "A new WelveLio is ready",
        ["update_body"] = "Version {0} ({1}) is on the site. You are on {2} ({3}).",
        ["update_now"] = "Update now",
        ["update_later"] = "Later",
        ["update_downloading"] = "Bringing the new build in",
        ["update_installing"] = "Putting it in place",
        ["update_failed"] = "The update could not be applied. Try again, or download it from signing-app.example.",
        ["update_section"] = "UPDATES",
        ["update_check"] = "Check for updates",
        ["update_checking"] = "Looking on signing-app.example",
        ["update_current"] = "This is the latest WelveLio.",
        ["update_check_hint"] = "We look on the site when the app opens. You can also check here.",
        ["update_check_failed"] = "Could not reach the site. Try again when you are online.",
        ["update_notes"] = "What's new",
        ["store_updates"] = "Microsoft Store keeps WelveLio up to date.",
        ["store_open"] = "Open Microsoft Store",
        ["pin_title"] = "Token password",
        ["pin_title_card"] = "Signing PIN (6 digits)",
        ["pin_subtitle"] = "The password of this USB token. Letters, numbers, symbols. It never leaves this device.",
        ["pin_subtitle_card"] = "The card has two PINs. This is the 6-digit signing PIN from activation. Not the 4-digit PIN used to read the chip or log in to websites.",
        ["pin_subtitle_mock"] = "Debug mock - any password, 4+ characters. Not a real token.",
        ["pin_field"] = "Password",
        ["pin_field_card"] = "6 digits",
        ["pin_privacy"] = "Your password goes to the token only. It is never stored.",
        ["pin_privacy_card"] = "Goes only to the card. This 6-digit PIN is for signing only. Five wrong entries disable signing, and there is no PUK.",
        ["uninstall"] = "Remove WelveLio",
        ["uninstall_title"] = "Remove WelveLio from this PC?",
        ["uninstall_body"] = "Shortcuts, the Explorer command and WelveLio itself will be removed. Signed PDFs stay where they are. Settings and the vault key on this PC will go.",
        ["uninstall_confirm"] = "Remove WelveLio",
        ["uninstall_ack"] = "I confirm",
        ["uninstall_keep"] = "Keep it",
        ["welcome_title"] = "WelveLio is ready",
        ["welcome_body"] = "You will find it in the Start menu. Pin it to the taskbar if you want it close at hand.",
        ["home_tagline"] = "Sign a PDF on this computer, with your certificate.",
        ["drop_title"] = "Drop a PDF here",
        ["drop_auto"] = "The stamp goes on the last page, bottom right.",
        ["drop_place"] = "You will place the stamp yourself.",
        ["action_open"] = "Open",
        ["action_sign"] = "Sign",
        ["action_cancel"] = "Cancel",
        ["action_done"] = "Done",
        ["action_again"] = "Sign another",
        ["action_reveal"] = "Show in Explorer",
        ["mode_place_title"] = "Place",
        ["mode_place_subtitle"] = "Put the stamp where you want it.",
        ["mode_auto_title"] = "Auto",
        ["mode_auto_subtitle"] = "Last page, bottom right.",
        ["shell_sign"] = "Sign with WelveLio",
        ["shell_sign_ro"] = "Semnează cu WelveLio",
        ["save_conflict_title"] = "A file with this name already exists",
        ["save_conflict_message"] = "“{0}” is already in this folder. Replace it, or keep both and save the new file as a numbered copy.",
        ["save_conflict_replace"] = "Replace",
        ["save_conflict_keepBoth"] = "Keep Both",
        ["save_conflict_cancel"] = "Cancel",
        ["place_stamp"] = "Place stamp (last page, bottom right)",
        ["stamp_signed"] = "DIGITALLY SIGNED",
        ["stamp_signedBy"] = "Digitally signed by",
        ["stamp_reason"] = "Reason",
        ["stamp_location"] = "Location",
        ["a11y_stamp_preview"] = "Preview of the {0} stamp",
        ["theme_standard_title"] = "Standard",
        ["theme_standard_subtitle"] = "Name left, details right. The wax seal as a watermark.",
        ["theme_initials_title"] = "Initials",
        ["theme_initials_subtitle"] = "Name left, details right. TS and signing-app.example as a watermark.",
        ["theme_invisible_title"] = "Invisible",
        ["theme_invisible_subtitle"] = "No mark on the page. The signature is still in the file.",
        ["tab_sign"] = "Sign",
        ["tab_verify"] = "Verify",
        ["tab_settings"] = "Settings",
        ["history_title"] = "Signed documents",
        ["verify_title"] = "Check a signed PDF",
        ["verify_body"] = "Open any signed PDF. WelveLio checks it on this device.",
        ["verify_pick"] = "Open a signed PDF",
        ["verify_another"] = "Check another file",
        ["verify_drop"] = "Drop a signed PDF here",
        ["verify_drop_hint"] = "Or click to choose a file.",
        ["verify_ok"] = "Signature is valid and the document is unchanged.",
        ["verify_warn"] = "This signature needs a closer look.",
        ["verify_none"] = "This PDF has no digital signature.",
        ["verify_problem_digest"] = "The file no longer matches what was signed.",
        ["verify_problem_signature"] = "The signature could not be checked against the certificate.",
        ["account_delete"] = "Delete account",
        ["account_delete_acknowledge"] = "I understand this cannot be recovered",
        ["account_delete_confirmTitle"] = "Delete this account?",
        ["account_delete_explain"] = "This permanently erases your account, synced settings, devices and vault. You can still sign documents without an account. This cannot be recovered.",
        ["account_deleted"] = "The account has been deleted.",
        ["update_relaunch_title"] = "WelveLio will open again",
        ["update_relaunch_body"] = "This window closes, then the new WelveLio appears. Stay here a moment.",
        ["update_relaunch_in"] = "Closing in {0}",
        ["update_relaunch_wait"] = "Wait. It comes back on its own.",
        ["verify_trust_cei"] = "Identity verified",
        ["history_empty"] = "Nothing signed yet",
        ["vault_error_corrupt"] = "That file could not be read. It may have been damaged in transit.",
        ["vault_error_wrongKey"] = "The key does not open this. Nothing was changed.",
        ["vault_error_badCode"] = "That recovery code is not right.",
        ["vault_error_offline"] = "No connection. Try again when you are back online.",
        ["vault_error_signedOut"] = "You are signed out.",
        ["vault_error_server"] = "The server could not be reached.",
        ["vault_error_tooLarge"] = "That file is over 50 MB, which is the limit per file.",
        ["vault_error_conflict"] = "Another device changed your documents at the same time. Try again.",
        ["vault_error_needsRecovery"] = "This device does not have the key yet. Enter your recovery code once and it will remember.",
        ["vault_error_noRecovery"] = "No recovery code is set up for this account.",
        ["vault_busy_enabling"] = "Setting up",
        ["vault_busy_unlocking"] = "Unlocking",
        ["vault_busy_uploading"] = "Encrypting and sending",
        ["vault_busy_opening"] = "Fetching and decrypting",
        ["vault_error_type"] = "That kind of file is not accepted. Documents and images only.",
        ["vault_drop"] = "Drop files here, or add them with the button.",
        ["vault_title"] = "Documents",
        ["vault_open_hint"] = "Double-click a file to open it.",
        ["place_page"] = "Page {0} of {1}",
        ["place_hint"] = "Click the page where the stamp should go. Drag to move it.",
        ["place_adjust"] = "Drag to move. Pull a corner or the slider to resize.",
    };
}
