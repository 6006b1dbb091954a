/*
 * Removes the app from Windows after the user confirms. ConfirmAndRunAsync waits for the main
 * window's XamlRoot and shows a dialog whose confirm button works only while the acknowledgement
 * box is checked, then calls Perform and exits. Perform does nothing when the channel disallows
 * self-uninstall. Otherwise it unregisters shell integration and deletes the local data folder,
 * logging failures and carrying on. If the install folder passes MayDeleteInstallFolder, it writes
 * a temp batch script that waits for this process to end, then removes both folders.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using WelveLio.Pdf;

namespace WelveLio.Win;

/// <summary>Windows: unregister shell + delete app data (+ install folder if not portable).</summary>
static class Uninstaller
{
    /// <summary>
    /// The match is exact and case-sensitive, so "--Uninstall" does not trigger it.
    /// </summary>
    public static bool WantsUninstall(IEnumerable<string> args) =>
        args.Any(a => a == "--uninstall" || a == "/uninstall");

    public static async Task ConfirmAndRunAsync(bool exitIfCancelled)
    {
        // A null root means no window content appeared within about two seconds, and the dialog
        // cannot be shown without one.
        var root = await WaitRoot();
        if (root is null)
        {
            if (exitIfCancelled) Microsoft.UI.Xaml.Application.Current?.Exit();
            return;
        }
        var ack = new CheckBox { Content = L10n.Get("uninstall_ack") };
        var panel = new StackPanel { Spacing = 14, Width = 420 };
        panel.Children.Add(new TextBlock
        {
            Text = L10n.Get("uninstall_body"),
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.75,
        });
        panel.Children.Add(ack);
        var dialog = new ContentDialog
        {
            Title = L10n.Get("uninstall_title"),
            Content = panel,
            PrimaryButtonText = L10n.Get("uninstall_confirm"),
            CloseButtonText = L10n.Get("uninstall_keep"),
            IsPrimaryButtonEnabled = false,
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = root
        };
        Fields.Theme(dialog);
        // These handlers keep Primary disabled until the box is checked, and the default button is
        // Close, so pressing Enter cancels.
        ack.Checked += (_, _) => dialog.IsPrimaryButtonEnabled = true;
        ack.Unchecked += (_, _) => dialog.IsPrimaryButtonEnabled = false;
        var result = await dialog.ShowAsync();
        if (result != ContentDialogResult.Primary)
        {
            if (exitIfCancelled) Microsoft.UI.Xaml.Application.Current?.Exit();
            return;
        }
        Perform();
        // The app also exits when Perform returned early and left the install in place.
        Microsoft.UI.Xaml.Application.Current?.Exit();
    }

    public static void Perform()
    {
        if (!AppChannel.AllowsSelfUninstall)
        {
            SignLog.Line("[uninstall] Store package; left the install in place");
            return;
        }
        try { ShellIntegration.Unregister(); }
        catch (Exception ex) { SignLog.Line("[uninstall] shell " + ex.Message); }

        var dataDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "WelveLio");
        TryDeleteDirectory(dataDir);

        // Without the trim, Directory.GetParent on a path ending in a separator returns that
        // folder itself, and the parent check below would miss the repo layout.
        var dir = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        if (!MayDeleteInstallFolder(dir))
        {
            SignLog.Line("[uninstall] left the app folder in place: " + dir);
            return;
        }

        var cmd = Path.Combine(Path.GetTempPath(), "welvelio-uninstall.cmd");
        var pid = Environment.ProcessId;
        // Percent signs are doubled because cmd expands %...% inside the script, which would alter
        // a path such as C:\100%\App.
        var scriptDir = dir.Replace("%", "%%");
        var scriptDataDir = dataDir.Replace("%", "%%");
        File.WriteAllText(cmd,
            $"@echo off\nsetlocal\n:wait\ntimeout /t 1 /nobreak >nul\n" +
            $"tasklist /fi \"PID eq {pid}\" | find \"{pid}\" >nul && goto wait\n" +
            $"rmdir /s /q \"{scriptDir}\"\nrmdir /s /q \"{scriptDataDir}\"\ndel \"%~f0\"");
        // UseShellExecute runs the .cmd through its shell association in a hidden window, and the
        // process is not awaited.
        Process.Start(new ProcessStartInfo
        {
            FileName = cmd,
            UseShellExecute = true,
            WindowStyle = ProcessWindowStyle.Hidden,
        });
    }

    /// <summary>
    /// Only a folder containing WelveLio.exe may be deleted; portable markers, dev checkouts and
    /// WindowsApps paths are refused first.
    /// </summary>
    static bool MayDeleteInstallFolder(string dir)
    {
        // A portable marker file or WELVELIO_PORTABLE=1 keeps the folder.
        if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return false;
        if (File.Exists(Path.Combine(dir, ".portable"))) return false;
        if (string.Equals(Environment.GetEnvironmentVariable("WELVELIO_PORTABLE"), "1", StringComparison.OrdinalIgnoreCase))
            return false;
        var full = Path.GetFullPath(dir);
        // Never remove a dev checkout (both repo layouts) or a Store package folder.
        if (File.Exists(Path.Combine(full, "WelveLio.Win.csproj"))) return false;
        var parent = Directory.GetParent(full)?.FullName ?? "";
        if (parent.Length > 0 && File.Exists(Path.Combine(parent, "WelveLio.Win.csproj"))) return false;
        // Substring checks catch development and Store locations even when no project file is
        // present.
        if (full.Contains($"{Path.DirectorySeparatorChar}Projects{Path.DirectorySeparatorChar}WelveLio", StringComparison.OrdinalIgnoreCase)) return false;
        if (full.Contains($"{Path.DirectorySeparatorChar}windows{Path.DirectorySeparatorChar}WelveLio.Win", StringComparison.OrdinalIgnoreCase)) return false;
        if (full.Contains($"{Path.DirectorySeparatorChar}WindowsApps{Path.DirectorySeparatorChar}", StringComparison.OrdinalIgnoreCase)) return false;
        // Even after passing every refusal, the folder is deleted only if it holds the executable.
        return File.Exists(Path.Combine(full, "WelveLio.exe"));
    }

    static void TryDeleteDirectory(string dir)
    {
        // The delete is recursive. A failure such as a locked file is logged, and the uninstall
        // continues.
        try { if (Directory.Exists(dir)) Directory.Delete(dir, true); }
        catch (Exception ex) { SignLog.Line("[uninstall] data " + ex.Message); }
    }

    static async Task<XamlRoot> WaitRoot()
    {
        // 40 tries at 50 ms each gives roughly two seconds of polling.
        for (var i = 0; i < 40; i++)
        {
            var root = (App.Window?.Content as FrameworkElement)?.XamlRoot;
            if (root is not null) return root;
            await Task.Delay(50);
        }
        return null;
    }
}
