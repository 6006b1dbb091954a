using System.Text;

namespace WelveLio;

/// <summary>
/// A small signing log in the user's local app data, written only while recording is on.
/// </summary>
public static class SignLog
{
    /// <summary>
    /// This many bytes are kept after a trim. The trim starts only past twice this, 512,000 bytes,
    /// so the file is not rewritten on every line.
    /// </summary>
    private const int ByteCap = 256_000;

    private static readonly object Gate = new();

    /// <summary>
    /// Off by default. While false, Line writes nothing and creates no folder.
    /// </summary>
    public static bool IsRecording { get; set; }

    public static string Path
    {
        get
        {
            var dir = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelveLio");
            Directory.CreateDirectory(dir);
            return System.IO.Path.Combine(dir, "welvelio-sign.log");
        }
    }

    public static void Line(string message)
    {
        if (!IsRecording) return;
        var line = $"{DateTime.UtcNow:O} {message}{Environment.NewLine}";
        lock (Gate)
        {
            File.AppendAllText(Path, line, Encoding.UTF8);
            TrimIfNeeded();
        }
    }

    public static string Read()
    {
        try { return File.Exists(Path) ? File.ReadAllText(Path, Encoding.UTF8) : ""; }
        catch { return ""; }
    }

    public static void Clear()
    {
        try { File.Delete(Path); }
        catch { }
    }

    // Once the file passes twice the cap, keep only its last ByteCap bytes.
    private static void TrimIfNeeded()
    {
        var info = new FileInfo(Path);
        // A 512,010-byte file is cut to its last 256,000 bytes. The cut is by bytes, so the first
        // kept line can be partial.
        if (!info.Exists || info.Length <= 512_000L) return;
        var bytes = File.ReadAllBytes(Path);
        File.WriteAllBytes(Path, bytes.AsSpan(Math.Max(0, bytes.Length - ByteCap)).ToArray());
    }
}
