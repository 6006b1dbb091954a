/*
 * Starts the app: it writes a boot log line, handles the shell-registration switch without
 * starting any UI, and otherwise starts the WinUI application with a dispatcher-backed
 * synchronization context.
 */
using System.Linq;
using Microsoft.UI.Dispatching; using Microsoft.UI.Xaml;

namespace WelveLio.Win;

public static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelveLio");
            Directory.CreateDirectory(dir);
            // Logging is best effort; any failure is swallowed so startup continues.
            File.WriteAllText(Path.Combine(dir, "boot.log"), DateTime.Now + " Main " + string.Join(' ', args) + Environment.NewLine);
        }
        catch { }
        if (args.Any(a => a == "--register-shell" || a == "/register-shell"))
        {
            // Registration is skipped when the channel disallows it; a failure sets exit code 1.
            if (!AppChannel.AllowsShellRegistration) return;
            try { ShellIntegration.Register(); }
            catch (Exception e) { Console.Error.WriteLine(e.Message); Environment.ExitCode = 1; }
            return;
        }
        WinRT.ComWrappersSupport.InitializeComWrappers();
        Application.Start(p =>
        {
            var context = new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread());
            // Installed before App is created, so awaits in app code resume on the UI thread.
            System.Threading.SynchronizationContext.SetSynchronizationContext(context);
            _ = new App(args);
        });
    }
}
