using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.Windows.AppLifecycle;

namespace WelveLio.Win;

/// <summary>The app. Holds the data model and the main window and nothing else. The sign, the
/// move and the changelog all live elsewhere, so there is nothing here but wiring.</summary>
public partial class App : Application
{
    private readonly string[] _args;

    public App(string[] args)
    {
        _args = args;
        InitializeComponent();
    }

    public static AppModel Model { get; private set; } = null!;

    public static MainWindow? Window { get; private set; }

    /// <summary>Show the whole interface in one language, or in the system language for "auto".
    /// The language is handed to PrimaryLanguageOverride, to the process cultures and to the
    /// shared localiser. Called at launch and again whenever the setting changes, so it takes
    /// effect without a restart.</summary>
    public static void ApplyLanguage(string language)
    {
        // "auto" is resolved here, to the first language in the user's Windows language list,
        // and handed over as a tag.
        var primary = "";
        // If the Windows language list can't be read, or comes back empty, the installed UI
        // culture stands in.
        try { primary = Windows.System.UserProfile.GlobalizationPreferences.Languages.FirstOrDefault() ?? ""; }
        catch { primary = System.Globalization.CultureInfo.InstalledUICulture.Name; }
        if (string.IsNullOrEmpty(primary))
            primary = System.Globalization.CultureInfo.InstalledUICulture.Name;
        var tag = L10n.UiCultureName(L10n.ResolveUiLanguage(language, primary));

        try { Windows.Globalization.ApplicationLanguages.PrimaryLanguageOverride = tag; }
        catch { /* not packaged - the culture things below still carry it */ }

        // The tag must be a culture name .NET recognises; GetCultureInfo throws for an unknown
        // name, and nothing here catches it.
        var culture = System.Globalization.CultureInfo.GetCultureInfo(tag);
        // The current-thread settings and the default-thread settings are both set, so threads and
        // tasks started later format and translate in the same culture.
        System.Globalization.CultureInfo.CurrentCulture = culture;
        System.Globalization.CultureInfo.CurrentUICulture = culture;
        System.Globalization.CultureInfo.DefaultThreadCurrentCulture = culture;
        System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = culture;
        L10n.Culture = culture;

        BindResources(tag);
    }

    /// <summary>Point the shared localiser at the app's own .resw, the same file the interface's
    /// x:Uid strings are resolved from, so both read the same translation.</summary>
    private static void BindResources(string tag = "")
    {
        try
        {
            var manager = new Microsoft.Windows.ApplicationModel.Resources.ResourceManager();
            L10n.Bind(key =>
            {
                try
                {
                    // Looked up as "Resources/<key>" first, then as the bare key, in the requested
                    // language when one is given, before falling back to the default loader.
                    var context = manager.CreateResourceContext();
                    // With no tag the context keeps its default language qualifiers.
                    if (tag.Length > 0) context.QualifierValues["Language"] = tag;
                    foreach (var path in new[] { "Resources/" + key, key })
                    {
                        try
                        {
                            var value = manager.MainResourceMap.GetValue(path, context).ValueAsString;
                            // An empty translation counts as missing, so the next path, and then
                            // the loader, still get a chance.
                            if (!string.IsNullOrEmpty(value)) return value;
                        }
                        catch { }
                    }
                }
                catch { }
                try { return new Microsoft.Windows.ApplicationModel.Resources.ResourceLoader().GetString(key); }
                catch { return key; }
            });
        }
        catch
        {
            // No resource manager - fall back to the loader; a failure here leaves the text as written.
            try
            {
                var loader = new Microsoft.Windows.ApplicationModel.Resources.ResourceLoader();
                L10n.Bind(key => { try { return loader.GetString(key); } catch { return key; } });
            }
            catch { }
        }
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        // The model must exist first: ApplyLanguage reads its language setting.
        Model = new AppModel();

        // Registered sideload is the only place updates may surface. The store copy routes
        // updates through Microsoft's update system; the update machinery must stay inert there.
        AppUpdate.Enabled = AppChannel.AllowsSiteUpdates;

        // Language before the window is built, so every string is resolved once, in the final
        // language.
        ApplyLanguage(Model.Settings.Language);

        // Look where the app was published, so the roots it turns on are the ones that ship here.
        WelveLio.Pdf.TrustStore.Configure(Path.Combine(AppContext.BaseDirectory, "Trust"));

        Window = new MainWindow();
        Window.Activate();

        // Sized against the monitor, not hard-wired - a laptop or a half-screen tile gets a
        // window that fits rather than one larger than its space.
        Window.FitWindowToWorkArea();

        // A stamp capture: runs the stamp screen against a fixed name, writes its renders to the
        // given folder, and exits - so two captures can be compared without a mouse.
        var stampDir = StampCapture.FolderFrom(_args);
        // Both capture modes return before tokens start, shell registration and file handling.
        // They end the process themselves once their run is done.
        if (stampDir is not null)
        {
            Window.DispatcherQueue.TryEnqueue(async () =>
            {
                await StampCapture.RunAsync(Window, stampDir, "John Smith");
                Environment.Exit(0);
            });
            return;
        }

        // A storefront capture: captures the pictures the Store listing is cut from through the
        // real window and pages, writes them to the given folder, and exits.
        var shotDir = StoreShots.FolderFrom(_args);
        if (shotDir is not null)
        {
            Window.DispatcherQueue.TryEnqueue(async () =>
            {
                await StoreShots.RunAsync(Window, Model, shotDir);
                Environment.Exit(0);
            });
            return;
        }

        // Uninstall was asked for. Only the registered sideload offers it; a store install is
        // removed by its store. Decided before any file handler runs; the window is the parent
        // of the confirmation.
        if (AppChannel.AllowsSelfUninstall && Uninstaller.WantsUninstall(_args))
        {
            // This returns before Tokens.Start and file handling, so an uninstall launch opens
            // nothing. The task is discarded and its result is not observed here.
            Window.DispatcherQueue.TryEnqueue(() => _ = Uninstaller.ConfirmAndRunAsync(true));
            return;
        }

        // Tokens start only on an ordinary launch, after every early return above.
        Model.Tokens.Start();
        // So does the update check; the window offers what it finds (it does nothing where
        // AppUpdate.Enabled is off).
        AppUpdate.Current.Start();

        // The app offers itself as a sealing tool to everything else.
        if (AppChannel.AllowsShellRegistration)
        {
            // A failed registration is logged and launch carries on.
            try { ShellIntegration.Register(); }
            catch (Exception ex) { SignLog.Line("[shell] " + ex.Message); }
        }

        // Everything the app was handed to open - files on the command line, a protocol
        // activation, and a file-type activation - de-duplicated as one list.
        var pdfs = LaunchPdfs(_args).Concat(ActivatedPdfs()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        string? askSigned = null;
        // SignatureCount only runs for a single file opened without a sign flag. Several files, or
        // an explicit --sign, go straight to OpenMany even when they are already sealed.
        if (pdfs.Count == 1 && !ExplicitSign(_args) && Pdf.SignatureVerifier.SignatureCount(pdfs[0]) > 0)
        {
            // A PDF that is already sealed, opened the ordinary way: ask whether to verify or sign.
            askSigned = pdfs[0];
        }
        else if (pdfs.Count > 0)
        {
            Model.OpenMany(pdfs);
        }

        // A contract link from the command line or from the activation record.
        var contract = LaunchContract(_args);
        if (contract is not null) Model.ShowContract(contract);

        // A jump list task only when there is no file: a file already means signing.
        var pick = pdfs.Count == 0 ? JumpListTasks.Requested(_args, args.Arguments) : null;

        // This is not awaited; launch continues while the jump list refreshes.
        JumpListTasks.RefreshAsync();

        // This is queued behind window activation. The prompts then run in order, each awaited:
        // the verify-or-sign question, the welcome, then the jump-list pick.
        Window.DispatcherQueue.TryEnqueue(async () =>
        {
            if (askSigned is not null) await Window.AskVerifyOrSignAsync(askSigned);

            // A first run gets the welcome after the question above and before either mode opens.
            await Window.ShowWelcomeIfNeededAsync();

            if (pick == "sign") await Window.PickToSignAsync();
            else if (pick == "verify") await Window.PickToVerifyAsync();
        });
    }

    /// <summary>Debug launch hooks.</summary>
    internal static string? DebugDemo { get; private set; }
    internal static string? DebugAppearance { get; private set; }

    /// <summary>The value of a `--flag=value` argument, or null.</summary>
    private static string? ArgValue(string[] args, string flag)
    {
        // The match is a case-insensitive prefix, and the first hit wins. With flag "--lang=",
        // "--lang=de" gives "de", while a bare "--lang=" is not a hit and gives null.
        var hit = args.FirstOrDefault(a => a.StartsWith(flag, StringComparison.OrdinalIgnoreCase) && a.Length > flag.Length);
        if (hit is null) return null;
        return hit[flag.Length..];
    }

    /// <summary>`--sign` wherever it sits. Windows puts every clicked file on the command line in
    /// no defined order, so the flag cannot be assumed to come first.</summary>
    internal static bool ExplicitSign(string[] args) =>
        args.Any(a => a == "--sign" || a == "/sign" || a == "-sign");

    /// <summary>PDFs handed over on the command line.</summary>
    internal static IEnumerable<string> LaunchPdfs(string[] args)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < args.Length; i++)
        {
            var a = args[i];
            // Only exact, case-sensitive spellings of the sign flag are skipped.
            if (a == "--sign" || a == "/sign" || a == "-sign") continue;
            // welvelio:/path.pdf arrives as a command-line argument. The special "welvelio:inbox"
            // verb is a launch with no file: it falls through to the ordinary desk.
            string? pdf = null;
            if (a.StartsWith("welvelio:", StringComparison.OrdinalIgnoreCase))
            {
                var rest = Uri.UnescapeDataString(a["welvelio:".Length..].TrimStart('/'));
                // Any remainder that starts with "inbox", whatever follows it, is skipped as a
                // fileless launch.
                if (rest.StartsWith("inbox", StringComparison.OrdinalIgnoreCase)) continue;
                pdf = rest;
            }
            else if (a.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) pdf = a;
            // A welvelio: path need not end in .pdf, but every candidate must exist on disk.
            // Missing files are dropped without a message, and repeats within the same argument
            // list are dropped too.
            if (pdf is not null && File.Exists(pdf) && seen.Add(pdf)) yield return pdf;
        }
    }

    /// <summary>The contract link this launch was asked to open: from the command line, or from
    /// the activation record's protocol URI.</summary>
    static Envelope.ContractLink? LaunchContract(string[] args)
    {
        // The first argument that parses wins, and it takes precedence over the activation record.
        foreach (var a in args)
        {
            var link = Envelope.ContractLink.Parse(a);
            if (link is not null) return link;
        }
        try
        {
            var activatedArgs = AppInstance.GetCurrent().GetActivatedEventArgs();
            // Only a protocol activation is consulted; a file activation carries no contract.
            if (activatedArgs is not null && activatedArgs.Kind == ExtendedActivationKind.Protocol &&
                activatedArgs.Data is Windows.ApplicationModel.Activation.IProtocolActivatedEventArgs protocolArgs && protocolArgs.Uri is not null)
                return Envelope.ContractLink.Parse(protocolArgs.Uri.OriginalString);
        }
        catch { }
        return null;
    }

    /// <summary>PDFs handed over the activation record, not the command line - a protocol
    /// activation filtered the same way as LaunchPdfs, or a file-type activation.</summary>
    private static IEnumerable<string> ActivatedPdfs()
    {
        AppActivationArguments? activation = null;
        // If the activation record can't be read, no files come from it.
        try { activation = AppInstance.GetCurrent().GetActivatedEventArgs(); } catch { yield break; }
        if (activation is null) yield break;

        if (activation.Kind == ExtendedActivationKind.Protocol &&
            activation.Data is Windows.ApplicationModel.Activation.IProtocolActivatedEventArgs protocolArgs &&
            protocolArgs.Uri is not null)
        {
            // This goes through LaunchPdfs, so the welvelio: parsing and the existence check are
            // the same as on the command line.
            foreach (var p in LaunchPdfs(new[] { protocolArgs.Uri.ToString() })) yield return p;
            yield break;
        }
        if (activation.Kind == ExtendedActivationKind.File &&
            activation.Data is Windows.ApplicationModel.Activation.IFileActivatedEventArgs fa)
        {
            foreach (var item in fa.Files)
            {
                // Items with no path, a name not ending in .pdf, or no file on disk are skipped.
                var path = (item as Windows.Storage.StorageFile)?.Path ?? item.Path;
                if (!string.IsNullOrEmpty(path) && path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) && File.Exists(path))
                    yield return path;
            }
        }
    }
}
