using Windows.UI.StartScreen;

namespace WelveLio.Win;

/// <summary>
/// The taskbar jump list's two tasks: sign a PDF, verify a PDF. Each starts the app with
/// --jump=sign or --jump=verify, and the launch opens the matching file picker.
/// </summary>
internal static class JumpListTasks
{
    /// <summary>"sign" or "verify" when this launch came from a task (on the command line, or in
    /// the launch arguments of a packaged install), otherwise null.</summary>
    public static string? Requested(string[] args, string? arguments)
    {
        var all = string.Join(' ', args) + " " + arguments;
        if (all.Contains("--jump=sign", StringComparison.OrdinalIgnoreCase)) return "sign";
        if (all.Contains("--jump=verify", StringComparison.OrdinalIgnoreCase)) return "verify";
        return null;
    }

    /// <summary>Writes both tasks in the current language. Where Windows keeps no jump list for
    /// this install, nothing happens. Nobody waits for it: launch goes on meanwhile.</summary>
    public static async void RefreshAsync()
    {
        try
        {
            if (!JumpList.IsSupported()) return;
            var list = await JumpList.LoadCurrentAsync();
            list.Items.Clear();
            list.Items.Add(JumpListItem.CreateWithArguments("--jump=sign", L10n.Get("jump_sign")));
            list.Items.Add(JumpListItem.CreateWithArguments("--jump=verify", L10n.Get("jump_verify")));
            await list.SaveAsync();
        }
        catch (Exception e) { SignLog.Line("[jumplist] " + e.Message); }
    }
}
