using Microsoft.UI.Xaml;
using System;
using System.Threading.Tasks;

namespace WelveLio.Win;

/// <summary>Store listing captures: run with `--store-shots=&lt;folder&gt;` (all screens × EN + RO).</summary>
static class StoreShots
{
    /// <summary>
    /// Returns the folder after the first "--store-shots=" argument (prefix case-insensitive), or
    /// null when absent or empty.
    /// </summary>
    public static string FolderFrom(string[] args)
    {
        const string prefix = "--store-shots=";
        foreach (var arg in args)
        {
            if (arg.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && arg.Length > prefix.Length)
                return arg.Substring(prefix.Length);
        }
        return null;
    }

    /// <summary>
    /// Captures home, settings and verify for each of "en" and "ro" into folder/&lt;language&gt;/,
    /// then restores the language and appearance.
    /// </summary>
    public static async Task RunAsync(MainWindow window, AppModel model, string folder)
    {
        System.IO.Directory.CreateDirectory(folder);
        // Turned off so an update prompt can't appear in a capture.
        AppUpdate.Enabled = false;
        model.StoreShotSigner = "John Smith";
        model.Settings.WelcomeShown = true;
        var previousLanguage = model.Settings.Language;
        var previousAppearance = model.Settings.Appearance;
        model.Settings.Appearance = "light";
        // Fixed 1366x768 window so both languages capture at the same size.
        window.SizeForStoreShot(1366, 768);
        window.ReloadChrome();
        // Lets the resized window and reloaded chrome settle before the first capture.
        await Task.Delay(500);

        foreach (var language in new[] { "en", "ro" })
        {
            model.Settings.Language = language;
            // The chrome is reloaded after switching, so the visible text follows the new
            // language.
            App.ApplyLanguage(language);
            window.ReloadChrome();
            var dest = System.IO.Path.Combine(folder, language);
            System.IO.Directory.CreateDirectory(dest);
            window.ShowNav("sign");
            // The settings shot may still be open from the previous language, so it is hidden
            // before the home capture.
            window.HideSettingsShot();
            await WaitPaint(window);
            await StampCapture.SavePublic(window.CaptureRoot, System.IO.Path.Combine(dest, "01-home.png"));
            window.ShowSettingsShot();
            await WaitPaint(window);
            await StampCapture.SavePublic(window.CaptureRoot, System.IO.Path.Combine(dest, "02-settings.png"));
            window.HideSettingsShot();
            window.ShowNav("verify");
            await WaitPaint(window);
            await StampCapture.SavePublic(window.CaptureRoot, System.IO.Path.Combine(dest, "03-verify.png"));
        }

        model.Settings.Language = previousLanguage;
        model.Settings.Appearance = previousAppearance;
        App.ApplyLanguage(previousLanguage);
    }

    /// <summary>
    /// Forces layout, then waits a fixed time for the frame to render; the delay is a margin, not a
    /// guarantee.
    /// </summary>
    static async Task WaitPaint(MainWindow window)
    {
        window.CaptureRoot.UpdateLayout();
        await Task.Delay(450);
    }
}
