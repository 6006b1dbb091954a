using WelveLio.Pdf;

namespace WelveLio.Win;

/// <summary>
/// Renders the Microsoft Store listing images from a real MainWindow: flag `--store-shots=&lt;folder&gt;`
/// and the app walks the home workspace, the Settings panel and the verify workspace, then composes
/// the signing workspace with a stock batch and captures the batch page — EN and RO each capture into
/// folder/&lt;lang&gt;. No document is written to disk: the batch shot is presented through the
/// composer with fixture names only, and the walk closes it afterwards.
/// </summary>
internal static class StoreShots
{
    private const string FlagPrefix = "--store-shots=";

    /// <summary>
    /// Returns the value of the first --store-shots= argument, matched case-insensitively. A flag
    /// with nothing after '=' is skipped, and null means no walk.
    /// </summary>
    public static string? FolderFrom(string[] args)
    {
        foreach (var a in args)
        {
            if (a.StartsWith(FlagPrefix, StringComparison.OrdinalIgnoreCase) && a.Length > FlagPrefix.Length)
                return a[FlagPrefix.Length..];
        }
        return null;
    }

    public static async Task RunAsync(MainWindow window, AppModel model, string folder)
    {
        Directory.CreateDirectory(folder);

        // The canned walk serves every capture from already-loaded state: no update check racing the
        // walk, a sample signer, light appearance, and a fixed window size so renders are stable on any
        // display. Language and appearance are restored at the end; the welcome flag stays set.
        AppUpdate.Enabled = false;
        model.StoreShotSigner = "John Smith";
        model.Settings.WelcomeShown = true;
        // Read before any change so the end of the walk can put them back.
        string previousLanguage = model.Settings.Language;
        string previousAppearance = model.Settings.Appearance;
        model.Settings.Appearance = "light";
        window.SizeForStoreShot(1366, 768);
        // Rebuilds the chrome so the forced light appearance and the fixed size apply before the
        // first capture.
        window.ReloadChrome();
        await Task.Delay(500); // let the window settle at its target size before anything is measured

        // Each language writes its four shots into its own subfolder, folder/en and then
        // folder/ro.
        foreach (string code in new[] { "en", "ro" })
        {
            model.Settings.Language = code;
            App.ApplyLanguage(code);
            window.ReloadChrome();
            string dest = Path.Combine(folder, code);
            Directory.CreateDirectory(dest);

            window.ShowNav("sign");
            // The home shot must not show the Settings panel, whatever state the previous language
            // left.
            window.HideSettingsShot();
            await WaitPaint(window);
            await StampCapture.SavePublic(window.CaptureRoot, Path.Combine(dest, "01-home.png"));

            window.ShowSettingsShot();
            await WaitPaint(window);
            await StampCapture.SavePublic(window.CaptureRoot, Path.Combine(dest, "02-settings.png"));
            window.HideSettingsShot();

            window.ShowNav("verify");
            await WaitPaint(window);
            await StampCapture.SavePublic(window.CaptureRoot, Path.Combine(dest, "03-verify.png"));

            // The batch is composed on the sign workspace. The suffix is the localized ending for
            // output names.
            window.ShowNav("sign");
            // Listing-safe fixture names only: invented contract labels that carry no customer,
            // amount or case detail, presented through the composer.
            model.PresentStoreBatch(
                code == "ro"
                    ? ["Contract prestări servicii.pdf", "Anexa 1 tarife.pdf", "Proces-verbal predare.pdf",
                       "Ofertă 2026-114.pdf", "Acord de confidențialitate.pdf", "Factura 0412.pdf"]
                    : ["Service agreement.pdf", "Annex 1 prices.pdf", "Handover report.pdf",
                       "Quote 2026-114.pdf", "Non-disclosure agreement.pdf", "Invoice 0412.pdf"],
                code == "ro" ? "_semnat" : "_signed");
            await WaitPaint(window);
            await StampCapture.SavePublic(window.CaptureRoot, Path.Combine(dest, "04-batch.png"));
            // Closed before the next language, so that language's home shot is taken without the
            // batch.
            model.CloseBatchShot();
        }

        // Restore the session the walk borrowed, whichever language the sweep ended in.
        model.Settings.Language = previousLanguage;
        model.Settings.Appearance = previousAppearance;
        App.ApplyLanguage(previousLanguage);
    }

    /// <summary>
    /// Forces a layout pass, then allows a fixed 450 ms for rendering before the capture.
    /// </summary>
    private static async Task WaitPaint(MainWindow window)
    {
        window.CaptureRoot.UpdateLayout();
        await Task.Delay(450);
    }
}
