using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using WelveLio.Core;
using WelveLio.Pdf;

namespace WelveLio.Win;

public partial class App : Application
{
    private readonly string[] _args;

    public App(string[] args)
    {
        _args = args;
        InitializeComponent();
    }

    public static AppModel Model { get; private set; } = null!;
    public static MainWindow Window { get; private set; } = null!;

    public static void ApplyLanguage(string language)
    {
        string platformLang;
        try { platformLang = Windows.System.UserProfile.GlobalizationPreferences.Languages.FirstOrDefault() ?? ""; }
        catch { platformLang = System.Globalization.CultureInfo.InstalledUICulture.Name; }
        if (string.IsNullOrEmpty(platformLang)) platformLang = System.Globalization.CultureInfo.InstalledUICulture.Name;
        var resolvedUi = L10n.ResolveUiLanguage(language, platformLang);
        var tag = L10n.UiCultureName(resolvedUi);

        try { Windows.Globalization.ApplicationLanguages.PrimaryLanguageOverride = tag; } catch { }
        var culture = System.Globalization.CultureInfo.GetCultureInfo(tag);
        System.Globalization.CultureInfo.CurrentCulture = culture;
        System.Globalization.CultureInfo.CurrentUICulture = culture;
        System.Globalization.CultureInfo.DefaultThreadCurrentCulture = culture;
        System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = culture;
        L10n.Culture = culture;
        BindResources(tag);
    }

    private static void BindResources(string tag = "")
    {
        Microsoft.Windows.ApplicationModel.Resources.ResourceManager manager;
        try
        {
            manager = new Microsoft.Windows.ApplicationModel.Resources.ResourceManager();
            L10n.Bind(key =>
            {
                try
                {
                    var context = manager.CreateResourceContext();
                    if (tag.Length > 0) context.QualifierValues["Language"] = tag;
                    foreach (var id in new[] { "Resources/" + key, key })
                    {
                        try
                        {
                            var value = manager.MainResourceMap.GetValue(id, context).ValueAsString;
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
        Model = new AppModel();
        AppUpdate.Enabled = AppChannel.AllowsSiteUpdates;
        ApplyLanguage(Model.Settings.Language);

        TrustStore.Configure(System.IO.Path.Combine(AppContext.BaseDirectory, "Trust"));
        Window = new MainWindow();
        Window.Activate();
        Window.FitWindowToWorkArea();

        var stampDir = StampCapture.FolderFrom(_args);
        if (stampDir != null)
        {
            Window.DispatcherQueue.TryEnqueue(async () =>
            {
                await StampCapture.RunAsync(Window, stampDir, "Jane Sample");
                Environment.Exit(0);
            });
            return;
        }
        var shotDir = StoreShots.FolderFrom(_args);
        if (shotDir != null)
        {
            Window.DispatcherQueue.TryEnqueue(async () =>
            {
                await StoreShots.RunAsync(Window, Model, shotDir);
                Environment.Exit(0);
            });
            return;
        }

        if (AppChannel.AllowsSelfUninstall && Uninstaller.WantsUninstall(_args))
        {
            Window.DispatcherQueue.TryEnqueue(() => Uninstaller.ConfirmAndRunAsync(true));
            return;
        }

        Model.Tokens.Start();
        if (AppChannel.AllowsShellRegistration)
        {
            try { ShellIntegration.Register(); }
            catch (Exception ex) { SignLog.Line("[shell] " + ex.Message); }
        }
        var opened = LaunchPdfs(_args).Concat(ActivatedPdfs());
        foreach (var path in opened) Model.Open(path);
        Window.DispatcherQueue.TryEnqueue(() => Window.ShowWelcomeIfNeededAsync());
    }

    internal static IEnumerable<string> LaunchPdfs(string[] args)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < args.Length; i++)
        {
            var arg = args[i];
            if (arg is "--sign" or "/sign" or "-sign") continue;
            string? path = null;
            if (arg.StartsWith("welvelio:", StringComparison.OrdinalIgnoreCase))
            {
                var raw = Uri.UnescapeDataString(arg[8..].TrimStart('/'));
                if (raw.StartsWith("inbox", StringComparison.OrdinalIgnoreCase)) continue;
                path = raw;
            }
            else if (arg.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) path = arg;
            if (path != null && File.Exists(path) && seen.Add(path)) yield return path;
        }
    }

    /// <summary>Fisiere primite ca activare AppLifecycle (protocol sau asociere de fisier).</summary>
    private static IEnumerable<string> ActivatedPdfs()
    {
        Microsoft.Windows.AppLifecycle.AppActivationArguments? a;
        try { a = Microsoft.Windows.AppLifecycle.AppInstance.GetCurrent().GetActivatedEventArgs(); }
        catch { yield break; }
        if (a == null) yield break;
        if (a.Kind == Microsoft.Windows.AppLifecycle.ExtendedActivationKind.Protocol
            && a.Data is Windows.ApplicationModel.Activation.IProtocolActivatedEventArgs prot
            && prot.Uri != null)
        {
            foreach (var p in LaunchPdfs(new[] { prot.Uri.ToString() })) yield return p;
        }
        if (a.Kind == Microsoft.Windows.AppLifecycle.ExtendedActivationKind.File
            && a.Data is Windows.ApplicationModel.Activation.IFileActivatedEventArgs fa)
        {
            foreach (var item in fa.Files)
            {
                string? p = item is Windows.Storage.StorageFile f ? f.Path : item.Path;
                if (!string.IsNullOrEmpty(p) && p!.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) && File.Exists(p))
                    yield return p;
            }
        }
    }
}
