/*
 * Keeps the signing preferences as a string map in settings.json under LocalApplicationData,
 * loaded once when constructed and rewritten whole on every change. Typed properties read through
 * Get with their own defaults and write through Set, which persists and then raises OnChange
 * unless SuppressSync is on. CloudSnapshot and ApplyCloud exchange only the SettingsSync.Keys
 * entries with the account, and ApplyCloud turns SuppressSync on so applied values raise no
 * OnChange. A missing or unreadable file yields an empty map, so every default applies.
 */
using System.Text.Json;
using WelveLio.Pdf;

namespace WelveLio;

/// <summary>The signing defaults the person has chosen.</summary>
public sealed class SignSettings
{
    private readonly string _file;
    /// <summary>
    /// Raw strings; booleans are stored as "1" or "0".
    /// </summary>
    private readonly Dictionary<string, string> _values;

    public SignSettings()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelveLio");
        Directory.CreateDirectory(dir);
        _file = Path.Combine(dir, "settings.json");
        _values = Load();
    }

    /// Invoked after a local change. SuppressSync breaks the apply-cloud loop.
    public Action? OnChange { get; set; }
    public bool SuppressSync { get; set; }

    public string Reason   { get => Get("sign.reason");          set => Set("sign.reason", value); }
    public string Location { get => Get("sign.location");        set => Set("sign.location", value); }
    /// <summary>
    /// "_signed" applies only when the key is absent; a stored "" reads back as "", which
    /// SafeSuffix covers.
    /// </summary>
    public string Suffix   { get => Get("sign.suffix", "_signed"); set => Set("sign.suffix", value); }

    public bool VaultVisible      { get => Get("vault.enabled") == "1";     set => Set("vault.enabled", value ? "1" : "0"); }
    public bool AutoFileSigned    { get => Get("vault.autoFile") == "1";    set => Set("vault.autoFile", value ? "1" : "0"); }
    /// <summary>
    /// Defaults to on: only an explicit "0" turns it off, the same rule as RememberCAN.
    /// </summary>
    public bool UsageStatsEnabled { get => Get("vault.usageStats", "1") != "0"; set => Set("vault.usageStats", value ? "1" : "0"); }
    public bool DiagnosticsEnabled
    {
        // This key is not in SettingsSync.Keys, so it never leaves the device through
        // CloudSnapshot or ApplyCloud.
        get => Get("diagnostics.enabled") == "1";
        set
        {
            Set("diagnostics.enabled", value ? "1" : "0");
            SignLog.IsRecording = value;
            // Turning recording on over an empty log first writes a line with version, build, OS
            // and process architecture.
            if (value && string.IsNullOrEmpty(SignLog.Read()))
                SignLog.Line($"windows {Brand.Version} ({Brand.Build}) {Environment.OSVersion} {System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture}");
        }
    }

    public LocationMode LocationMode
    {
        // A missing or unparseable value reads as NotSet.
        get => Enum.TryParse<LocationMode>(Get("sign.location.mode", nameof(LocationMode.NotSet)), out var mode) ? mode : LocationMode.NotSet;
        // Choosing NotSet also clears Location, a second Set, so the file is written and OnChange
        // raised twice.
        set { Set("sign.location.mode", value.ToString()); if (value == LocationMode.NotSet) Location = ""; }
    }

    public SignStyle DefaultStyle
    {
        get => Enum.TryParse<SignStyle>(Get("sign.style", nameof(SignStyle.Place)), out var s) ? s : SignStyle.Place;
        set => Set("sign.style", value.ToString());
    }

    public StampTheme Theme
    {
        // Reading can write: a stored value that differs from the theme's canonical sync form is
        // rewritten, persisting and raising OnChange. An empty value is left alone.
        get { var s = Get("sign.theme"); var theme = StampThemes.Parse(s); if (s.Length > 0 && s != StampThemes.SyncValue(theme)) Set("sign.theme", StampThemes.SyncValue(theme)); return theme; }
        set => Set("sign.theme", StampThemes.SyncValue(value));
    }

    public bool WelcomeShown { get => Get("sign.welcome") == "1"; set => Set("sign.welcome", value ? "1" : "0"); }
    public string Appearance { get => Get("sign.appearance", "system"); set => Set("sign.appearance", value); }
    public string Language   { get => Get("sign.language"); set => Set("sign.language", value); }
    public bool RememberCAN  { get => Get("sign.cei.rememberCAN", "1") != "0"; set => Set("sign.cei.rememberCAN", value ? "1" : "0"); }

    public bool VisibleSignature => Theme != StampTheme.Invisible;
    /// <summary>
    /// When the mode is NotSet the location is empty whatever Location holds.
    /// </summary>
    public StampMeta Meta => new(Reason.Trim(), LocationMode == LocationMode.NotSet ? "" : Location.Trim());
    /// <summary>
    /// Trimmed and cut to 24 characters; "  _final  " gives "_final", a blank suffix gives
    /// "_signed".
    /// </summary>
    public string SafeSuffix => Suffix.Trim() is { Length: > 0 } s ? s[..Math.Min(s.Length, 24)] : "_signed";

    public static readonly string[] ReasonPresets =
    {
        "I approve this document",
        "I am the author of this document",
        "I have reviewed this document",
        "I agree to the terms",
    };

    public Dictionary<string, string> CloudSnapshot()
    {
        var o = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var k in SettingsSync.Keys)
            if (_values.TryGetValue(k, out var v) && v.Length > 0) o[k] = v;
        return o;
    }

    public bool ApplyCloud(IReadOnlyDictionary<string, string> incoming)
    {
        var changed = false;
        SuppressSync = true;
        try
        {
            foreach (var k in SettingsSync.Keys)
                if (incoming.TryGetValue(k, out var v) && (!_values.TryGetValue(k, out var cur) || cur != v))
                { _values[k] = v; changed = true; }
            // One write for the whole batch, and OnChange is not raised here.
            if (changed) Persist();
        }
        finally { SuppressSync = false; }
        return changed;
    }

    private string Get(string key, string fallback = "") => _values.TryGetValue(key, out var v) ? v : fallback;

    private void Set(string key, string value)
    {
        _values[key] = value;
        Persist();
        if (!SuppressSync) OnChange?.Invoke();
    }

    private Dictionary<string, string> Load()
    {
        try
        {
            if (!File.Exists(_file)) return new();
            // A file holding JSON null also gives an empty map.
            return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(_file)) ?? new();
        }
        catch { return new(); }
    }

    private void Persist()
    {
        // A failed write is ignored; the change remains in memory until the next successful
        // Persist.
        try { File.WriteAllText(_file, JsonSerializer.Serialize(_values)); } catch { /* harmless */ }
    }
}
