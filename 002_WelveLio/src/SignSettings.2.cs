using System.Runtime.InteropServices;
using System.Text.Json;
using WelveLio.Pdf;

namespace WelveLio;

public sealed class SignSettings
{
    private readonly string _file;
    private readonly Dictionary<string, string> _values;

    public SignSettings()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelveLio");
        Directory.CreateDirectory(dir);
        _file = Path.Combine(dir, "settings.json");
        _values = Load();
    }

    /// Cloud sync.
    public Action? OnChange { get; set; }
    /// <summary>
    /// While true, Set still persists but does not raise OnChange, so applying server values does
    /// not echo them back.
    /// </summary>
    public bool SuppressSync { get; set; }

    public static readonly string[] ReasonPresets =
    {
        "I approve this document",
        "I am the author of this document",
        "I have reviewed this document",
        "I agree to the terms",
    };

    /// <summary>
    /// Blank until the user sets one; Meta trims it before use.
    /// </summary>
    public string Reason { get => Get("sign.reason"); set => Set("sign.reason", value); }
    public string Location { get => Get("sign.location"); set => Set("sign.location", value); }
    /// <summary>
    /// An explicitly stored empty suffix stays empty here; SafeSuffix falls back to "_signed".
    /// </summary>
    public string Suffix { get => Get("sign.suffix", "_signed"); set => Set("sign.suffix", value); }

    public bool VaultVisible { get => Get("vault.enabled") == "1"; set => Set("vault.enabled", value ? "1" : "0"); }
    public bool AutoFileSigned { get => Get("vault.autoFile") == "1"; set => Set("vault.autoFile", value ? "1" : "0"); }
    /// <summary>
    /// Defaults to on: only a stored "0" turns usage stats off.
    /// </summary>
    public bool UsageStatsEnabled { get => Get("vault.usageStats", "1") != "0"; set => Set("vault.usageStats", value ? "1" : "0"); }

    /// <summary>
    /// Local only: this key is not in SettingsSync.Keys.
    /// </summary>
    public bool DiagnosticsEnabled
    {
        get => Get("diagnostics.enabled") == "1";
        set
        {
            Set("diagnostics.enabled", value ? "1" : "0");
            // Set before writing the header line, because Line does nothing while IsRecording is
            // false.
            SignLog.IsRecording = value;
            // The header goes only into an empty or missing log, so toggling on again does not
            // repeat it.
            if (value && string.IsNullOrEmpty(SignLog.Read()))
                SignLog.Line($"windows {Brand.Version} ({Brand.Build}) {Environment.OSVersion} {RuntimeInformation.ProcessArchitecture}");
        }
    }

    public LocationMode LocationMode
    {
        // An unknown or misspelt stored name reads as NotSet rather than throwing.
        get => Enum.TryParse<LocationMode>(Get("sign.location.mode", "NotSet"), out var m) ? m : LocationMode.NotSet;
        set
        {
            Set("sign.location.mode", value.ToString());
            // Switching to NotSet also clears the stored location text, and that raises a second
            // OnChange.
            if (value == LocationMode.NotSet) Location = "";
        }
    }

    public SignStyle DefaultStyle
    {
        // Falls back to Place when the stored value is missing or does not parse.
        get => Enum.TryParse<SignStyle>(Get("sign.style", "Place"), out var s) ? s : SignStyle.Place;
        set => Set("sign.style", value.ToString());
    }

    /// Normalises a stored value and persists it, so both clients agree once this has run.
    public StampTheme Theme
    {
        get
        {
            var raw = Get("sign.theme");
            var theme = StampThemes.Parse(raw);
            // Only rewrites when something was stored and differs from the canonical form; an
            // empty value stays empty, so nothing is written back on a fresh install.
            if (raw.Length > 0 && raw != StampThemes.SyncValue(theme)) Set("sign.theme", StampThemes.SyncValue(theme));
            return theme;
        }
        set => Set("sign.theme", StampThemes.SyncValue(value));
    }

    public bool WelcomeShown { get => Get("sign.welcome") == "1"; set => Set("sign.welcome", value ? "1" : "0"); }
    public string Appearance { get => Get("sign.appearance", "system"); set => Set("sign.appearance", value); }
    public string Language { get => Get("sign.language"); set => Set("sign.language", value); }
    /// <summary>
    /// Defaults to on, like UsageStatsEnabled.
    /// </summary>
    public bool RememberCAN { get => Get("sign.cei.rememberCAN", "1") != "0"; set => Set("sign.cei.rememberCAN", value ? "1" : "0"); }

    /// Invisible is the only theme that leaves the pages untouched.
    public bool VisibleSignature => Theme != StampTheme.Invisible;

    /// <summary>
    /// When the location mode is NotSet, the location is dropped even if text is still stored.
    /// </summary>
    public StampMeta Meta => new(Reason.Trim(), LocationMode == LocationMode.NotSet ? "" : Location.Trim());

    public string SafeSuffix
    {
        get
        {
            var s = Suffix.Trim();
            // Caps the suffix at 24 characters; for example, a 30-character suffix keeps its first
            // 24.
            return s.Length == 0 ? "_signed" : s[..Math.Min(s.Length, 24)];
        }
    }

    /// Non-empty values only, so a fresh install does not overwrite an existing account.
    public Dictionary<string, string> CloudSnapshot()
    {
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var key in SettingsSync.Keys)
            if (_values.TryGetValue(key, out var v) && v.Length > 0) map[key] = v;
        return map;
    }

    /// Applies only the keys the server sent; keys it did not send are left as they are.
    public bool ApplyCloud(IReadOnlyDictionary<string, string> incoming)
    {
        var changed = false;
        SuppressSync = true;
        try
        {
            foreach (var key in SettingsSync.Keys)
            {
                if (!incoming.TryGetValue(key, out var value)) continue;
                // A key that is missing locally counts as a change, even when the value is the
                // same as the fallback default.
                if (!_values.TryGetValue(key, out var current) || current != value)
                {
                    _values[key] = value;
                    changed = true;
                }
            }
            // Written once after all keys are applied; OnChange is not raised for cloud changes.
            if (changed) Persist();
        }
        finally { SuppressSync = false; }
        return changed;
    }

    /// <summary>
    /// A stored empty string is returned as is; the fallback applies only when the key is absent.
    /// </summary>
    private string Get(string key, string fallback = "") => _values.TryGetValue(key, out var v) ? v : fallback;
    /// <summary>
    /// Every Set writes the whole file to disk at once.
    /// </summary>
    private void Set(string key, string value) { _values[key] = value; Persist(); if (!SuppressSync) OnChange?.Invoke(); }

    private Dictionary<string, string> Load()
    {
        try
        {
            if (!File.Exists(_file)) return new();
            // A missing, unreadable or malformed file gives empty settings, so all getters return
            // their defaults.
            return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(_file)) ?? new();
        }
        catch { return new(); }
    }

    private void Persist()
    {
        // Write failures are ignored; the values stay in memory and are written on the next
        // Persist.
        try { File.WriteAllText(_file, JsonSerializer.Serialize(_values)); } catch { }
    }
}
