/*
 * Checks state kept on the local machine. It covers where signed copies are saved and how name
 * clashes resolve, sign settings and the diagnostic log, the signed-documents history file, string
 * lookup and formatting, and user-facing error text. Tests that touch settings point XDG_DATA_HOME
 * at a temporary folder through Fixtures.Env. That keeps their files out of the real profile, and
 * the variable is put back on dispose.
 */
using WelveLio.Pdf;

namespace WelveLio.Tests;

public class LocalStateTests
{
    [Fact]
    public void The_signed_copy_is_named_after_the_source_and_keeps_both_on_a_clash()
    {
        using var dir = new Fixtures.TempDir();
        var source = dir.File("contract.pdf");
        File.WriteAllBytes(source, Fixtures.Pdf());

        // The suffix goes before the extension, so contract.pdf with _signed becomes
        // contract_signed.pdf.
        var signed = SaveLocation.Prepare(source, "_signed");
        Assert.Equal(dir.File("contract_signed.pdf"), signed);
        File.WriteAllBytes(signed, []);
        // Once that file exists, KeepingBoth numbers the name. A name that is already numbered
        // moves on to the next free number instead of taking a second counter.
        Assert.Equal(dir.File("contract_signed (1).pdf"), SaveLocation.KeepingBoth(signed));
        File.WriteAllBytes(dir.File("contract_signed (1).pdf"), []);
        Assert.Equal(dir.File("contract_signed (2).pdf"), SaveLocation.KeepingBoth(dir.File("contract_signed (1).pdf")));
        // Signing the signed copy again never names the new copy after its source.
        Assert.Equal(dir.File("contract_signed (2).pdf"), SaveLocation.Prepare(signed, "_signed"));
    }

    [Fact]
    public void Sign_settings_are_saved_and_read_back()
    {
        using var home = new Fixtures.TempDir();
        using var env = new Fixtures.Env(("XDG_DATA_HOME", home.Path));   // LocalApplicationData, read on each call
        // The test expects these property sets alone to write settings.json, since a fresh
        // instance reads them back below.
        var settings = new SignSettings { Reason = " I agree ", LocationMode = LocationMode.Fixed, Location = "Cluj", Theme = StampTheme.Notary, DefaultStyle = SignStyle.Auto, Suffix = "  " };

        var again = new SignSettings();
        Assert.True(File.Exists(Path.Combine(home.Path, "WelveLio", "settings.json")));
        // The reason comes back trimmed, and a fixed location fills the stamp's location.
        Assert.Equal(new StampMeta("I agree", "Cluj"), again.Meta);
        // A suffix made only of spaces falls back to _signed.
        Assert.Equal((StampTheme.Notary, SignStyle.Auto, "_signed"), (again.Theme, again.DefaultStyle, again.SafeSuffix));
        // A change on one instance is seen by a new instance, so clearing the mode drops the
        // location from the stamp.
        again.LocationMode = LocationMode.NotSet;
        Assert.Equal("", new SignSettings().Meta.Location);
    }

    [Fact]
    public void The_sign_log_records_only_while_diagnostics_are_on()
    {
        using var home = new Fixtures.TempDir();
        using var env = new Fixtures.Env(("XDG_DATA_HOME", home.Path));
        var settings = new SignSettings();

        // The flag is switched through a settings object, and each Line call sees its current
        // value: only the middle marker lands in the log.
        SignLog.Line("before");
        settings.DiagnosticsEnabled = true;
        SignLog.Line("during");
        settings.DiagnosticsEnabled = false;
        SignLog.Line("after");

        var log = SignLog.Read();
        Assert.Contains("during", log);
        Assert.DoesNotContain("before", log);
        Assert.DoesNotContain("after", log);
    }

    [Fact]
    public void History_adds_renames_removes_and_clears()
    {
        using var dir = new Fixtures.TempDir();
        var file = dir.File("history.json");
        File.WriteAllBytes(dir.File("contract_signed.pdf"), []);
        File.WriteAllBytes(dir.File("taken.pdf"), []);
        var history = new DocumentHistory(file);
        // Records list newest first, so Records[1] below is contract_signed.pdf, the only one of
        // the two whose file exists on disk.
        history.Add(dir.File("contract_signed.pdf"), "Ana Popescu", 1, true);
        history.Add(dir.File("other_signed.pdf"), "Ana Popescu", 2, true);

        // Renaming onto a name whose file already exists (taken.pdf) is refused with Exists.
        Assert.Equal(DocumentHistory.RenameResult.Exists, history.Rename(history.Records[1], "taken"));
        // The new name is trimmed and its extension lowercased, so " Final.PDF " becomes Final.pdf
        // on disk.
        Assert.Equal(DocumentHistory.RenameResult.Renamed, history.Rename(history.Records[1], " Final.PDF "));
        Assert.True(File.Exists(dir.File("Final.pdf")));
        // A fresh instance over the same file shows that the rename, and the order, were saved.
        var reloaded = new DocumentHistory(file);
        Assert.Equal(["other_signed.pdf", "Final.pdf"], reloaded.Records.Select(r => r.FileName));
        reloaded.Remove(reloaded.Records[0]);
        Assert.Equal(dir.File("Final.pdf"), Assert.Single(new DocumentHistory(file).Records).Path);
        reloaded.Clear();
        Assert.Empty(new DocumentHistory(file).Records);
    }

    [Fact]
    public void L10n_looks_up_formats_and_resolves_the_language()
    {
        Assert.Equal("That password is not correct.", L10n.Get("error_pinWrong"));
        // A missing key comes back as itself, with its underscores turned to dots.
        Assert.Equal("no.such.key", L10n.Get("no_such_key"));
        Assert.Equal("That password is not correct. 2 tries left.", L10n.Format("error_pinWrong_count", 2));
        // Bind swaps the lookup for this block. Here %@ and %d take the arguments in turn, and
        // %2$d picks the second argument again.
        L10n.Bind(k => k == "count" ? "%@ signed %d of %d, %2$d" : k);
        try { Assert.Equal("Ana signed 1 of 3, 1", L10n.Format("count", "Ana", 1, 3)); }
        finally { L10n.Bind(k => k); }

        // With no choice, the system language decides, and a Romanian region maps to ro. A choice
        // wins over the system, whatever its case. An unsupported language ends at en.
        Assert.Equal("ro", L10n.ResolveUiLanguage(null, "ro-MD"));
        Assert.Equal("ro", L10n.ResolveUiLanguage("RO", "en-US"));
        Assert.Equal("en", L10n.ResolveUiLanguage("en-GB", "ro-RO"));
        Assert.Equal("en", L10n.ResolveUiLanguage("", "fr-FR"));
    }

    [Fact]
    public void Human_error_text_for_a_token_and_an_encrypted_pdf()
    {
        // A PIN error with a try count gets the counted text; one without a count gets the plain
        // text.
        Assert.Equal("That password is not correct. 2 tries left.", HumanError.Text(TokenException.PinWrong(2)));
        Assert.Equal(L10n.Get("error_pinWrong"), HumanError.Text(new TokenException(TokenErrorKind.PinIncorrect, "The card rejected the PIN.")));
        var encrypted = HumanError.Text(PdfSignException.Encrypted());
        Assert.Equal(L10n.Get("error_human_pdfEncrypted"), encrypted);
        // No raw dotted key leaks into the message.
        Assert.DoesNotContain("error.", encrypted);
    }
}
