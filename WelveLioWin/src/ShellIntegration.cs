/*
 * Adds and removes the per-user Explorer hooks that open PDFs with the current executable, all
 * under HKCU plus the user's SendTo and Start menu folders: context-menu verbs, a progid, Open
 * With and registered-application entries, a URL scheme, App Paths, shortcuts and an uninstall
 * entry. Register builds one `"exe" --sign "%1"` command and writes it through WriteVerb and the
 * various keys. Unregister deletes the same paths through DeleteKey, DeleteValue and DeleteFile,
 * which log errors and carry on. Both walk ExistingPdfProgIds to add or drop the verb on other
 * handlers' progids, and both finish by calling NotifyAssociationsChanged so Explorer reloads
 * associations.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace WelveLio.Win;

/// <summary>
/// Per-user integration with Windows Explorer. Every registry write targets <c>HKCU</c>, and shortcuts go to the user's own
/// SendTo and Start menu folders; there's no admin elevation.
///
/// It registers the context-menu verb (<c>Sign with WelveLio</c>) on <c>.pdf</c>, on documents, on any file with a pdf extension,
/// on the <c>WelveLio.Pdf</c> progid and on every other PDF progid found. It also registers the <c>welvelio:</c> URL handler,
/// the <c>Applications\WelveLio.exe</c> entry and the registered-application capabilities so "Open With" knows us by name,
/// the SendTo and Start menu shortcuts, and the uninstall entry.
/// </summary>
public static class ShellIntegration
{
    /// <summary>
    /// Key name used under every shell key; Register and Unregister both build their paths from it,
    /// so a renamed verb leaves keys written under the old name in place.
    /// </summary>
    private const string Verb = "WelveLio.Sign";
    private const string ProgId = "WelveLio.Pdf";

    [DllImport("shell32.dll")] private static extern void SHChangeNotify(uint eventId, uint flags, nint item1, nint item2);

    public static void Register()
    {
        // Returns before any registry or file write when the channel disallows shell registration.
        if (!AppChannel.AllowsShellRegistration) return;
        string exe = Environment.ProcessPath ?? "";
        // A null ProcessPath becomes "" and stops here, as does a path no longer on disk, since
        // every command below points at this file.
        if (string.IsNullOrEmpty(exe) || !File.Exists(exe)) return;
        string quoted = $"\"{exe}\"";
        // For an exe at C:\Apps\X.exe this gives "C:\Apps\X.exe" --sign "%1", where Explorer
        // substitutes the clicked file for %1.
        string command = $"{quoted} --sign \"%1\"";
        // Only a Romanian UI culture gets the Romanian label; every other language falls back to
        // the default key.
        string title = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ro" 
            ? L10n.Get("shell_sign_ro") : L10n.Get("shell_sign");

        WriteVerb(@"Software\Classes\SystemFileAssociations\.pdf\shell\" + Verb, title, exe, command);
        WriteVerb(@"Software\Classes\SystemFileAssociations\document\shell\" + Verb, title, exe, command);
        // The catch-all * key would show the verb on every file, so AppliesTo limits it to items
        // whose extension is .pdf.
        WriteVerb(@"Software\Classes\*\shell\" + Verb, title, exe, command, "System.FileExtension:=\".pdf\"");
        WriteVerb(@"Software\Classes\" + ProgId + @"\shell\" + Verb, title, exe, command);

        // The app's own progid: "PDF" as its description and an open verb that runs the same sign
        // command.
        using (var progId = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + ProgId))
        {
            progId.SetValue(null, "PDF");
            using var open = progId.CreateSubKey(@"shell\open");
            open.SetValue(null, title);
            using var progIdCommand = open.CreateSubKey("command");
            progIdCommand.SetValue(null, command);
        }
        using (var openWith = Registry.CurrentUser.CreateSubKey(@"Software\Classes\.pdf\OpenWithProgids"))
            openWith.SetValue(ProgId, Array.Empty<byte>(), RegistryValueKind.None);

        // The app's own progid already got the verb above and is skipped. A failure on one foreign
        // progid is logged and the loop moves on to the rest.
        foreach (var progHandler in ExistingPdfProgIds())
        {
            if (string.Equals(progHandler, ProgId, StringComparison.OrdinalIgnoreCase)) continue;
            try { WriteVerb($@"Software\Classes\{progHandler}\shell\{Verb}", title, exe, command); }
            catch (Exception ex) { SignLog.Line("[shell] progid " + progHandler + " " + ex.Message); }
        }

        // The Applications entry gives Open With a friendly name and an open command, and
        // SupportedTypes restricts it to .pdf.
        using (var application = Registry.CurrentUser.CreateSubKey(@"Software\Classes\Applications\WelveLio.exe"))
        {
            application.SetValue("FriendlyAppName", "WelveLio");
            using (var openCommand = application.CreateSubKey(@"shell\open\command")) openCommand.SetValue(null, command);
            using var supportedTypes = application.CreateSubKey("SupportedTypes");
            supportedTypes.SetValue(".pdf", "");
        }

        // Capabilities map .pdf to the progid and the welvelio scheme to WelveLio.Url; the
        // RegisteredApplications value below points at this key path, so both must change
        // together.
        using (var capabilities = Registry.CurrentUser.CreateSubKey(@"Software\WelveLio\Capabilities"))
        {
            capabilities.SetValue("ApplicationName", "WelveLio");
            capabilities.SetValue("ApplicationDescription", L10n.Get("home_tagline"));
            using var files = capabilities.CreateSubKey("FileAssociations"); files.SetValue(".pdf", ProgId);
            using var urls = capabilities.CreateSubKey("UrlAssociations"); urls.SetValue("welvelio", "WelveLio.Url");
        }
        using (var registeredApps = Registry.CurrentUser.CreateSubKey(@"Software\RegisteredApplications"))
            registeredApps.SetValue("WelveLio", @"Software\WelveLio\Capabilities");

        using (var url = Registry.CurrentUser.CreateSubKey(@"Software\Classes\WelveLio.Url"))
        {
            url.SetValue(null, "URL:WelveLio");
            url.SetValue("URL Protocol", "");
            using var urlCommand = url.CreateSubKey(@"shell\open\command");
            urlCommand.SetValue(null, quoted + " \"%1\"");
        }
        // The scheme key is named for the scheme itself, welvelio. WelveLio.Url is only the name
        // referenced from UrlAssociations, so both carry the same command.
        using (var scheme = Registry.CurrentUser.CreateSubKey(@"Software\Classes\welvelio"))
        {
            scheme.SetValue(null, "URL:WelveLio");
            scheme.SetValue("URL Protocol", "");
            using var schemeCommand = scheme.CreateSubKey(@"shell\open\command");
            schemeCommand.SetValue(null, quoted + " \"%1\"");
        }

        // App Paths lets the exe be started by file name alone, with Path naming its folder.
        using (var appPath = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\App Paths\WelveLio.exe"))
        {
            appPath.SetValue(null, exe);
            appPath.SetValue("Path", Path.GetDirectoryName(exe) ?? "");
        }
        RememberOpenWith(exe);

        // The SendTo shortcut is named after the localized title, which is why Unregister tries
        // several labels.
        RegisterShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.SendTo), title + ".lnk"),
            exe, "--sign");
        RegisterShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs", "WelveLio.lnk"), exe, "");
        RegisterUninstall(exe);
        NotifyAssociationsChanged();
        SignLog.Line("[shell] registered Sign with WelveLio for PDFs");
    }

    public static void Unregister()
    {
        // Each path is removed with its whole subtree; deleting Software\WelveLio also removes
        // Capabilities.
        foreach (var path in new[] {
            @"Software\Classes\SystemFileAssociations\.pdf\shell\" + Verb,
            @"Software\Classes\SystemFileAssociations\document\shell\" + Verb,
            @"Software\Classes\*\shell\" + Verb,
            @"Software\Classes\" + ProgId,
            @"Software\Classes\Applications\WelveLio.exe",
            @"Software\WelveLio",
            @"Software\Classes\WelveLio.Url",
            @"Software\Classes\welvelio",
            @"Software\Microsoft\Windows\CurrentVersion\App Paths\WelveLio.exe",
            @"Software\Microsoft\Windows\CurrentVersion\Uninstall\WelveLio" })
            DeleteKey(path);
        // These are single values inside shared keys, so only the value is deleted and the key is
        // kept.
        DeleteValue(@"Software\Classes\.pdf\OpenWithProgids", ProgId);
        DeleteValue(@"Software\RegisteredApplications", "WelveLio");
        foreach (var progHandler in ExistingPdfProgIds())
        {
            if (string.Equals(progHandler, ProgId, StringComparison.OrdinalIgnoreCase)) continue;
            DeleteKey($@"Software\Classes\{progHandler}\shell\{Verb}");
        }
        // Both localized labels and both fixed labels are tried, so a SendTo shortcut created
        // under either UI language is removed.
        foreach (var label in new[] { L10n.Get("shell_sign"), L10n.Get("shell_sign_ro"), "Sign with WelveLio", "Semnează cu WelveLio" })
            DeleteFile(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.SendTo), label + ".lnk"));
        DeleteFile(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs", "WelveLio.lnk"));
        NotifyAssociationsChanged();
        SignLog.Line("[shell] unregistered WelveLio");
    }

    private static void RegisterUninstall(string exe)
    {
        using var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\WelveLio");
        key.SetValue("DisplayName", "WelveLio");
        key.SetValue("DisplayVersion", $"{Brand.Version} ({Brand.Build})");
        key.SetValue("Publisher", "TORROREL SRL");
        key.SetValue("InstallLocation", Path.GetDirectoryName(exe) ?? "");
        key.SetValue("DisplayIcon", IconPath(exe));
        key.SetValue("UninstallString", $"\"{exe}\" --uninstall");
        key.SetValue("HelpLink", Brand.WebsiteUrl.ToString());
        key.SetValue("URLInfoAbout", Brand.WebsiteUrl.ToString());
        // DWORD 1 for NoModify and NoRepair hides those actions in the installed-apps list,
        // leaving only uninstall, which runs the exe with --uninstall.
        key.SetValue("NoModify", 1, RegistryValueKind.DWord);
        key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
    }

    private static void DeleteKey(string path)
    {
        // A missing key is a no-op; any other error is logged so the remaining deletions still
        // run.
        try { Registry.CurrentUser.DeleteSubKeyTree(path, throwOnMissingSubKey: false); }
        catch (Exception ex) { SignLog.Line("[shell] delete " + path + " " + ex.Message); }
    }

    private static void DeleteValue(string path, string name)
    {
        // A missing key gives null and is skipped; a missing value is ignored.
        try { using var key = Registry.CurrentUser.OpenSubKey(path, writable: true); key?.DeleteValue(name, throwOnMissingValue: false); }
        catch (Exception ex) { SignLog.Line("[shell] value " + path + " " + ex.Message); }
    }

    private static void DeleteFile(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch (Exception ex) { SignLog.Line("[shell] file " + path + " " + ex.Message); }
    }

    /// <summary>
    /// Writes one context-menu verb: label, icon, top placement, single-item selection and the
    /// command subkey. NeverDefault keeps the verb from becoming the double-click action.
    /// </summary>
    private static void WriteVerb(string path, string title, string exe, string command, string? appliesTo = null)
    {
        using var key = Registry.CurrentUser.CreateSubKey(path);
        key.SetValue(null, title);
        key.SetValue("MUIVerb", title);
        key.SetValue("Icon", IconPath(exe));
        key.SetValue("Position", "Top");
        key.SetValue("NeverDefault", "");
        key.SetValue("MultiSelectModel", "Single");
        if (appliesTo is not null) key.SetValue("AppliesTo", appliesTo);
        using var cmd = key.CreateSubKey("command");
        cmd.SetValue(null, command);
    }

    /// <summary>
    /// Collects PDF progids from HKCU first, then HKLM: the .pdf default value plus every
    /// OpenWithProgids value name. The set ignores case, so a progid seen in both hives is returned
    /// once.
    /// </summary>
    private static IEnumerable<string> ExistingPdfProgIds()
    {
        var found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var root in new[] { Registry.CurrentUser, Registry.LocalMachine })
        {
            try
            {
                // Only for the machine pass, a missing HKLM\Software\Classes\.pdf falls back to
                // HKCR\.pdf.
                using var ext = root.OpenSubKey(@"Software\Classes\.pdf") 
                    ?? (root == Registry.LocalMachine ? Registry.ClassesRoot.OpenSubKey(".pdf") : null);
                if (ext is null) continue;
                var open = ext.GetValue(null) as string;
                if (!string.IsNullOrWhiteSpace(open)) found.Add(open);
                using var openWith = ext.OpenSubKey("OpenWithProgids");
                if (openWith is not null)
                    foreach (var name in openWith.GetValueNames())
                        if (!string.IsNullOrWhiteSpace(name)) found.Add(name);
            }
            catch { }
        }
        return found;
    }

    // Open With ranks by MRUList entry order; single-letter slots are recency state per extension.
    private static void RememberOpenWith(string exe)
    {
        try
        {
            using var list = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\.pdf\OpenWithList");
            // Only one-letter value names are slots; MRUList and any other value are left out.
            var existing = list.GetValueNames().Where(n => n.Length == 1).Select(n => (n, list.GetValue(n) as string ?? "")).ToList();
            // Leaves the list untouched if any slot already names WelveLio.exe, so repeated
            // registration adds no duplicates.
            if (existing.Any(v => v.Item2.Equals("WelveLio.exe", StringComparison.OrdinalIgnoreCase))) return;
            var used = existing.Select(v => v.Item1[0]).ToHashSet();
            // Takes the first free letter. With a and b taken, slot is c, and an MRUList of "ba"
            // becomes "cba". If all 26 letters are taken, FirstOrDefault yields '\0' and nothing
            // is written.
            var slot = Enumerable.Range('a', 26).Select(c => (char)c).FirstOrDefault(c => !used.Contains(c));
            if (slot == 0) return;
            list.SetValue(slot.ToString(), Path.GetFileName(exe));
            var mru = list.GetValue("MRUList") as string ?? "";
            // The slot is put first in MRUList, so WelveLio ranks as the most recent choice. Slots
            // already listed are left in place.
            if (!mru.Contains(slot))
                list.SetValue("MRUList", slot + mru);
        }
        catch (Exception ex) { SignLog.Line("[shell] openwith " + ex.Message); }
    }

    private static void RegisterShortcut(string shortcut, string exe, string arguments)
    {
        // Uses WScript.Shell so the shortcut stores target, args, and icon location natively.
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(shortcut)!);
            // The temp script is named after the shortcut, so the SendTo and Start menu scripts
            // get separate files.
            var script = Path.Combine(Path.GetTempPath(), "welvelio-shortcut-" + Path.GetFileNameWithoutExtension(shortcut) + ".vbs");
            File.WriteAllText(script,
                $"Set s = CreateObject(\"WScript.Shell\").CreateShortcut(\"{EscapeVbs(shortcut)}\")\n" +
                $"s.TargetPath = \"{EscapeVbs(exe)}\"\n" +
                $"s.Arguments = \"{EscapeVbs(arguments)}\"\n" +
                $"s.WorkingDirectory = \"{EscapeVbs(Path.GetDirectoryName(exe) ?? "")}\"\n" +
                $"s.IconLocation = \"{EscapeVbs(IconPath(exe))}\"\n" +
                "s.Save");
            // Runs the script through wscript.exe with no console window.
            var psi = new System.Diagnostics.ProcessStartInfo("wscript.exe", "\"" + script + "\"") { CreateNoWindow = true, UseShellExecute = false };
            using var process = System.Diagnostics.Process.Start(psi);
            // Once wscript has run it, the script is not needed any more.
            if (process?.WaitForExit(4000) == true) File.Delete(script);
        }
        catch (Exception ex) { SignLog.Line("[shell] shortcut " + ex.Message); }
    }

    private static string IconPath(string exe)
    {
        // Prefers the .ico under Assets next to the app; when it is absent, the exe itself is
        // given as the icon source.
        var icon = Path.Combine(AppContext.BaseDirectory, "Assets", "welvelio.ico");
        return File.Exists(icon) ? icon : exe;
    }

    /// <summary>
    /// VBScript escapes a quote inside a string literal by doubling it, so a"b becomes a""b.
    /// </summary>
    private static string EscapeVbs(string value) => value.Replace("\"", "\"\"");

    private static void NotifyAssociationsChanged()
    {
        // SHCNE_ASSOCCHANGED with no items asks the shell to reload file associations; any failure
        // of the call is ignored.
        try { SHChangeNotify(0x08000000 /* SHCNE_ASSOCCHANGED */, 0, 0, 0); } catch { }
    }
}
